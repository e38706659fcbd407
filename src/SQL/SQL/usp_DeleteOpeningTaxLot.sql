-- usp_DeleteOpeningTaxLot: deletes opening tax lot @Id (a TaxLot already converted from it is kept).
CREATE OR ALTER PROCEDURE dbo.usp_DeleteOpeningTaxLot
    @Id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.OpeningTaxLot
    WHERE Id = @Id;
END
