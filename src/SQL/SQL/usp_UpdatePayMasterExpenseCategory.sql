-- usp_UpdatePayMasterExpenseCategory: rewrites every field of expense category @Id and stamps UpdatedAt.
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePayMasterExpenseCategory
    @Id           int,
    @PayMasterId  int,
    @FinCatgId    int,
    @Description  nvarchar(100),
    @CategoryType nvarchar(30),
    @IsPreTax     bit,
    @IsPostTax    bit,
    @Active       bit,
    @SortOrder    int
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PayMasterExpenseCategory
    SET PayMasterId  = @PayMasterId,
        FinCatgId    = @FinCatgId,
        Description  = @Description,
        CategoryType = @CategoryType,
        IsPreTax     = @IsPreTax,
        IsPostTax    = @IsPostTax,
        Active       = @Active,
        SortOrder    = @SortOrder,
        UpdatedAt    = SYSUTCDATETIME()
    WHERE Id = @Id;
END
