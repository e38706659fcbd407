-- usp_InsertPayTranExpense: adds one deduction line (expense category and amount) to a pay transaction;
-- returns its Id in @Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPayTranExpense
    @PayTranId                  int,
    @PayMasterExpenseCategoryId int,
    @Amount                     decimal(18,2),
    @Id                         int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.PayTranExpense (PayTranId, PayMasterExpenseCategoryId, Amount, CreatedAt, UpdatedAt)
    VALUES (@PayTranId, @PayMasterExpenseCategoryId, @Amount, SYSUTCDATETIME(), SYSUTCDATETIME());

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
