-- usp_InsertTaxLot: adds a tax lot entered by hand and returns its new Id as one int column named Value.
-- The whole quantity is still held (RemainingQuantity = @Quantity, Status 'Open'); CreatedAt is set here (UTC).
CREATE OR ALTER PROCEDURE dbo.usp_InsertTaxLot
    @AccountId int,
    @SecurityId int,
    @TradeDate datetime2,
    @Quantity decimal(18, 4),
    @Price decimal(18, 4),
    @Amount decimal(18, 2)
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.TaxLot
        (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
         AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
    VALUES
        (@AccountId, @SecurityId, NULL, @TradeDate, @Quantity, @Price, @Amount, @Quantity,
         NULL, N'Open', NULL, NULL, SYSUTCDATETIME(), NULL);

    SELECT CAST(SCOPE_IDENTITY() AS int) AS Value;
END
