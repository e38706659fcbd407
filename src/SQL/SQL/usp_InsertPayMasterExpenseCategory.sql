-- usp_InsertPayMasterExpenseCategory: adds an expense category to a pay master and returns its Id in @Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPayMasterExpenseCategory
    @PayMasterId  int,
    @FinCatgId    int,
    @Description  nvarchar(100),
    @CategoryType nvarchar(30),
    @IsPreTax     bit,
    @IsPostTax    bit,
    @Active       bit,
    @SortOrder    int,
    @Id           int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.PayMasterExpenseCategory
        (PayMasterId, FinCatgId, Description, CategoryType, IsPreTax, IsPostTax, Active, SortOrder, CreatedAt, UpdatedAt)
    VALUES
        (@PayMasterId, @FinCatgId, @Description, @CategoryType, @IsPreTax, @IsPostTax, @Active, @SortOrder,
         SYSUTCDATETIME(), SYSUTCDATETIME());

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
