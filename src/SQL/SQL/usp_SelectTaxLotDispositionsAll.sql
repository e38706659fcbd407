-- usp_SelectTaxLotDispositionsAll: every tax lot disposition, with every mapped TaxLotDisposition column.
CREATE OR ALTER PROCEDURE dbo.usp_SelectTaxLotDispositionsAll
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
    ORDER BY d.DispositionDate, d.Id;
END
