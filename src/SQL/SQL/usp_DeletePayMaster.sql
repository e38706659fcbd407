-- usp_DeletePayMaster: deletes pay master @Id together with its expense categories.
-- Raises an error (nothing changed) when the pay master does not exist, so the caller answers 404,
-- or when pay transactions still refer to it (delete those through api/PayTran first).
CREATE OR ALTER PROCEDURE dbo.usp_DeletePayMaster
    @Id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF NOT EXISTS (SELECT 1 FROM dbo.PayMaster WHERE Id = @Id)
        THROW 50001, N'PayMaster not found.', 1;

    IF EXISTS (SELECT 1 FROM dbo.PayTran WHERE PayMasterId = @Id)
        THROW 50002, N'PayMaster has pay transactions and cannot be deleted.', 1;

    BEGIN TRANSACTION;

    DELETE FROM dbo.PayMasterExpenseCategory WHERE PayMasterId = @Id;
    DELETE FROM dbo.PayMaster WHERE Id = @Id;

    COMMIT TRANSACTION;
END
