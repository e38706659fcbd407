-- usp_SelectOpeningTaxLotByAccount: the opening tax lots of account @AccountId (columns of OpeningTaxLotDto).
CREATE OR ALTER PROCEDURE dbo.usp_SelectOpeningTaxLotByAccount
    @AccountId int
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
    WHERE otl.AccountId = @AccountId
    ORDER BY otl.SecurityId, otl.OpeningDate, otl.Id;
END
