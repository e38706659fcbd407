-- usp_SelectTaxLotDisposition: one tax lot disposition by Id (no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectTaxLotDisposition
    @Id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        d.Id,
        d.TaxLotId,
        d.SecurityTranId,
        d.DispositionType,
        d.DispositionDate,
        d.Quantity,
        d.Price,
        d.Proceeds,
        d.GainLoss,
        d.CostBasis,
        d.HoldingPeriod,
        d.GainLossType,
        d.Notes,
        d.CreatedAt
    FROM dbo.TaxLotDisposition d
    WHERE d.Id = @Id;
END
