-- usp_SelectOpeningTaxLotAll: every opening tax lot (columns of OpeningTaxLotDto).
CREATE OR ALTER PROCEDURE dbo.usp_SelectOpeningTaxLotAll
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        otl.Id,
        otl.AccountId,
        otl.SecurityId,
        otl.OpeningDate,
        otl.OpeningQuantity,
        otl.OpeningCostBasis,
        otl.Status
    FROM dbo.OpeningTaxLot otl
    ORDER BY otl.AccountId, otl.SecurityId, otl.OpeningDate, otl.Id;
END
