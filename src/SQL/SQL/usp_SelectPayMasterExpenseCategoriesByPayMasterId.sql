-- usp_SelectPayMasterExpenseCategoriesByPayMasterId: the expense categories of pay master @PayMasterId
-- (active and inactive, flagged by Active) with the pay master and FinCatg descriptions, by SortOrder.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPayMasterExpenseCategoriesByPayMasterId
    @PayMasterId int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT pmec.Id,
           pmec.PayMasterId,
           ISNULL(pm.Description, N'') AS PayMasterDescription,
           pmec.FinCatgId,
           ISNULL(fc.Description, N'') AS FinCatgDescription,
           pmec.Description,
           pmec.CategoryType,
           pmec.IsPreTax,
           pmec.IsPostTax,
           pmec.Active,
           pmec.SortOrder,
           pmec.CreatedAt,
           pmec.UpdatedAt
    FROM dbo.PayMasterExpenseCategory pmec
    LEFT JOIN dbo.PayMaster pm ON pm.Id = pmec.PayMasterId
    LEFT JOIN dbo.FinCatg fc ON fc.Id = pmec.FinCatgId
    WHERE pmec.PayMasterId = @PayMasterId
    ORDER BY pmec.SortOrder, pmec.Id;
END
