-- usp_SelectOpeningTaxLot: one opening tax lot by Id (columns of OpeningTaxLotDto; no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectOpeningTaxLot
    @Id int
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
    WHERE otl.Id = @Id;
END
