-- usp_InsertUpdateTaxLot: updates tax lot @Id with the values entered by hand (inserts a new lot when @Id does not exist).
-- A change of Quantity moves RemainingQuantity by the same amount (kept between 0 and the new Quantity), and the
-- status follows it: 'Open' when nothing is disposed, 'Partial', or 'Closed' at 0; placeholder lots stay 'Placeholder'.
CREATE OR ALTER PROCEDURE dbo.usp_InsertUpdateTaxLot
    @Id int,
    @AccountId int,
    @SecurityId int,
    @TradeDate datetime2,
    @Quantity decimal(18, 4),
    @Price decimal(18, 4),
    @Amount decimal(18, 2)
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.TaxLot WHERE Id = @Id)
    BEGIN
        UPDATE tl
        SET AccountId = @AccountId,
            SecurityId = @SecurityId,
            TradeDate = @TradeDate,
            Quantity = @Quantity,
            Price = @Price,
            Amount = @Amount,
            RemainingQuantity = r.NewRemaining,
            Status = CASE
                         WHEN tl.Status = N'Placeholder' THEN tl.Status
                         WHEN r.NewRemaining <= 0 THEN N'Closed'
                         WHEN r.NewRemaining < @Quantity THEN N'Partial'
                         ELSE N'Open'
                     END,
            UpdatedAt = SYSUTCDATETIME()
        FROM dbo.TaxLot tl
        CROSS APPLY (
            SELECT NewRemaining = CASE
                                      WHEN tl.RemainingQuantity + (@Quantity - tl.Quantity) < 0 THEN CAST(0 AS decimal(18, 4))
                                      WHEN tl.RemainingQuantity + (@Quantity - tl.Quantity) > @Quantity THEN @Quantity
                                      ELSE tl.RemainingQuantity + (@Quantity - tl.Quantity)
                                  END
        ) r
        WHERE tl.Id = @Id;
    END
    ELSE
    BEGIN
        INSERT INTO dbo.TaxLot
            (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
             AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
        VALUES
            (@AccountId, @SecurityId, NULL, @TradeDate, @Quantity, @Price, @Amount, @Quantity,
             NULL, N'Open', NULL, NULL, SYSUTCDATETIME(), NULL);
    END
END
