-- usp_UpdatePayMasterExpenseCategorySortOrder: sets the SortOrder of expense category @Id and stamps UpdatedAt.
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePayMasterExpenseCategorySortOrder
    @Id        int,
    @SortOrder int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PayMasterExpenseCategory
    SET SortOrder = @SortOrder,
        UpdatedAt = SYSUTCDATETIME()
    WHERE Id = @Id;
END
