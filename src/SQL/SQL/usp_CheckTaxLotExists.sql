-- usp_CheckTaxLotExists: one int column named Value, greater than 0 when tax lot @Id exists.
CREATE OR ALTER PROCEDURE dbo.usp_CheckTaxLotExists
    @Id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*) AS Value
    FROM dbo.TaxLot
    WHERE Id = @Id;
END
