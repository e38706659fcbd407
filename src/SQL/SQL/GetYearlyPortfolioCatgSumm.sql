-- GetYearlyPortfolioCatgSumm
-- Income and expense of the accounts of a portfolio, or of the one account @AccountId of it when given (optional,
-- default NULL: GetYearlyAccountCatgSumm calls it so), for one calendar year: FinTran amounts per section (the
-- FinTranType description, e.g. Income, Expense, Dividend) and FinCatg, one column per month, the year's total and
-- its share of the section's total over the accounts read. Transfers (pay deposits, 401K moves) are neither income
-- nor expense and are left out.
CREATE OR ALTER PROCEDURE dbo.GetYearlyPortfolioCatgSumm
    @PortfolioId int,
    @Year int,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @YearStart date = DATEFROMPARTS(@Year, 1, 1);
    DECLARE @NextYearStart date = DATEFROMPARTS(@Year + 1, 1, 1);

    WITH Category AS (
        SELECT
            ISNULL(ftt.Description, N'Other') AS Section,
            ISNULL(fc.Description, N'') AS FinCatg,
            MIN(ft.FinTranTypeId) AS SectionOrder,
            SUM(CASE WHEN MONTH(ft.TranDate) = 1 THEN ft.Amount ELSE 0 END) AS January,
            SUM(CASE WHEN MONTH(ft.TranDate) = 2 THEN ft.Amount ELSE 0 END) AS February,
            SUM(CASE WHEN MONTH(ft.TranDate) = 3 THEN ft.Amount ELSE 0 END) AS March,
            SUM(CASE WHEN MONTH(ft.TranDate) = 4 THEN ft.Amount ELSE 0 END) AS April,
            SUM(CASE WHEN MONTH(ft.TranDate) = 5 THEN ft.Amount ELSE 0 END) AS May,
            SUM(CASE WHEN MONTH(ft.TranDate) = 6 THEN ft.Amount ELSE 0 END) AS June,
            SUM(CASE WHEN MONTH(ft.TranDate) = 7 THEN ft.Amount ELSE 0 END) AS July,
            SUM(CASE WHEN MONTH(ft.TranDate) = 8 THEN ft.Amount ELSE 0 END) AS August,
            SUM(CASE WHEN MONTH(ft.TranDate) = 9 THEN ft.Amount ELSE 0 END) AS September,
            SUM(CASE WHEN MONTH(ft.TranDate) = 10 THEN ft.Amount ELSE 0 END) AS October,
            SUM(CASE WHEN MONTH(ft.TranDate) = 11 THEN ft.Amount ELSE 0 END) AS November,
            SUM(CASE WHEN MONTH(ft.TranDate) = 12 THEN ft.Amount ELSE 0 END) AS December,
            SUM(ft.Amount) AS Total
        FROM dbo.FinTran ft
        JOIN dbo.Account a ON a.Id = ft.AccountId
        LEFT JOIN dbo.FinTranType ftt ON ftt.Id = ft.FinTranTypeId
        LEFT JOIN dbo.FinCatg fc ON fc.Id = ft.FinCatgId
        WHERE a.PortfolioId = @PortfolioId
          AND (@AccountId IS NULL OR ft.AccountId = @AccountId)
          AND ft.TranDate >= @YearStart
          AND ft.TranDate < @NextYearStart
          AND ISNULL(ftt.Description, N'') <> N'Transfer'
        GROUP BY ISNULL(ftt.Description, N'Other'), ISNULL(fc.Description, N'')
    ),
    WithSectionTotal AS (
        SELECT c.*, SUM(c.Total) OVER (PARTITION BY c.Section) AS SectionTotal
        FROM Category c
    )
    SELECT
        Section,
        FinCatg,
        CAST(January AS decimal(18,2)) AS January,
        CAST(February AS decimal(18,2)) AS February,
        CAST(March AS decimal(18,2)) AS March,
        CAST(April AS decimal(18,2)) AS April,
        CAST(May AS decimal(18,2)) AS May,
        CAST(June AS decimal(18,2)) AS June,
        CAST(July AS decimal(18,2)) AS July,
        CAST(August AS decimal(18,2)) AS August,
        CAST(September AS decimal(18,2)) AS September,
        CAST(October AS decimal(18,2)) AS October,
        CAST(November AS decimal(18,2)) AS November,
        CAST(December AS decimal(18,2)) AS December,
        CAST(Total AS decimal(18,2)) AS Total,
        CAST(ISNULL(ROUND(Total * 100 / NULLIF(SectionTotal, 0), 2), 0) AS decimal(18,2)) AS PercentageOfTotal
    FROM WithSectionTotal
    ORDER BY SectionOrder, Section, FinCatg;
END
