-- usp_DeletePayMasterExpenseCategory: deletes expense category @Id.
-- Raises an error (nothing changed) when the category does not exist, so the caller answers 404,
-- or when pay transaction expenses still refer to it.
CREATE OR ALTER PROCEDURE dbo.usp_DeletePayMasterExpenseCategory
    @Id int
AS
BEGIN
    SET NOCOUNT ON;

    IF NOT EXISTS (SELECT 1 FROM dbo.PayMasterExpenseCategory WHERE Id = @Id)
        THROW 50001, N'PayMasterExpenseCategory not found.', 1;

    IF EXISTS (SELECT 1 FROM dbo.PayTranExpense WHERE PayMasterExpenseCategoryId = @Id)
        THROW 50002, N'PayMasterExpenseCategory is used by pay transactions and cannot be deleted.', 1;

    DELETE FROM dbo.PayMasterExpenseCategory WHERE Id = @Id;
END
