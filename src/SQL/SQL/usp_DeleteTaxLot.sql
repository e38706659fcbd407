-- usp_DeleteTaxLot: deletes tax lot @Id together with its TaxLotDisposition rows (the foreign key has no cascade).
CREATE OR ALTER PROCEDURE dbo.usp_DeleteTaxLot
    @Id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRY
        BEGIN TRANSACTION;

        DELETE FROM dbo.TaxLotDisposition WHERE TaxLotId = @Id;
        DELETE FROM dbo.TaxLot WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
