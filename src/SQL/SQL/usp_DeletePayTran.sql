-- usp_DeletePayTran: deletes pay transaction @Id and its PayTranExpense lines (the FK is NoAction and
-- the caller removes no lines on this path). Its FinTran rows are removed by the caller.
CREATE OR ALTER PROCEDURE dbo.usp_DeletePayTran
    @Id int
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE FROM dbo.PayTranExpense WHERE PayTranId = @Id;
    DELETE FROM dbo.PayTran WHERE Id = @Id;

    COMMIT TRANSACTION;
END
