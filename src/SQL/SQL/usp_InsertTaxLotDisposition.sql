-- usp_InsertTaxLotDisposition: adds a disposition as supplied by the client (proceeds, cost basis, gain/loss,
-- holding period and type are computed by the caller) and returns its new Id as one int column named Value.
-- CreatedAt is set here (UTC).
CREATE OR ALTER PROCEDURE dbo.usp_InsertTaxLotDisposition
    @TaxLotId int,
    @SecurityTranId int,
    @DispositionDate datetime2,
    @DispositionType nvarchar(30),
    @Quantity decimal(18, 4),
    @Price decimal(18, 4),
    @Proceeds decimal(18, 2),
    @GainLoss decimal(18, 2),
    @CostBasis decimal(18, 2),
    @HoldingPeriod int,
    @GainLossType nvarchar(20),
    @Notes nvarchar(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.TaxLotDisposition
        (TaxLotId, SecurityTranId, DispositionType, DispositionDate, Quantity, Price, Proceeds, GainLoss,
         CostBasis, HoldingPeriod, GainLossType, Notes, CreatedAt)
    VALUES
        (@TaxLotId, @SecurityTranId, ISNULL(@DispositionType, N'Sale'), @DispositionDate, @Quantity, @Price, @Proceeds, @GainLoss,
         @CostBasis, @HoldingPeriod, ISNULL(@GainLossType, N'Short-Term'), @Notes, SYSUTCDATETIME());

    SELECT CAST(SCOPE_IDENTITY() AS int) AS Value;
END
