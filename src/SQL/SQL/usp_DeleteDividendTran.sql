-- usp_DeleteDividendTran
-- Deletes one DividendTran row and the FinTran journal rows created from it (FinTran.DividendTranId).
CREATE OR ALTER PROCEDURE dbo.usp_DeleteDividendTran
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM dbo.FinTran
    WHERE DividendTranId = @Id;

    DELETE FROM dbo.DividendTran
    WHERE Id = @Id;

    COMMIT TRANSACTION;
END
