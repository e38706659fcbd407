-- usp_YearlyIncExp
-- Income and expense of a portfolio per calendar year, one row for each of @NumberOfYears years from @StartingYear:
--   PayrollIncome      = PayTran.GrossAmount of the portfolio's pay masters (by PayTran.Year)
--   DividendIncome     = DividendTran Month01..Month12 of the portfolio's accounts
--   OptionsIncome      = option SecurityTran premiums received minus premiums paid
--   CapitalGainsIncome = TaxLotDisposition.GainLoss by DispositionDate
--   OtherIncome        = FinTran rows of type Income other than the "Gross Pay Income" rows written for pay
--   Expenses           = FinTran rows of type Expense, classed by the FinCatg description: one containing "Leisure" is
--                        leisure, one containing "Discretionary" is discretionary, every other one is mandatory.
--   NetAmount          = TotalIncome - TotalExpense
--   InflationIndex     = InflationIndex.IndexValue of the year (NULL when the year has none)
--   AdjustedNet        = NetAmount x the index of the latest year / the year's index (NULL when the year has none).
CREATE OR ALTER PROCEDURE dbo.usp_YearlyIncExp
    @PortfolioId int,
    @StartingYear int,
    @NumberOfYears int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Years TABLE ([Year] int PRIMARY KEY);
    DECLARE @Year int = @StartingYear;
    WHILE @Year < @StartingYear + @NumberOfYears
    BEGIN
        INSERT INTO @Years ([Year]) VALUES (@Year);
        SET @Year = @Year + 1;
    END;

    DECLARE @Accounts TABLE (AccountId int PRIMARY KEY);
    INSERT INTO @Accounts (AccountId)
    SELECT Id FROM dbo.Account WHERE PortfolioId = @PortfolioId;

    DECLARE @LatestIndex decimal(10,4) =
        (SELECT TOP (1) IndexValue FROM dbo.InflationIndex ORDER BY [Year] DESC, Id DESC);

    WITH Payroll AS (
        SELECT pt.[Year], SUM(pt.GrossAmount) AS Amount
        FROM dbo.PayTran pt
        JOIN dbo.PayMaster pm ON pm.Id = pt.PayMasterId
        WHERE pm.PortfolioId = @PortfolioId
        GROUP BY pt.[Year]
    ),
    Dividend AS (
        SELECT d.[Year],
               SUM(d.Month01 + d.Month02 + d.Month03 + d.Month04 + d.Month05 + d.Month06
                 + d.Month07 + d.Month08 + d.Month09 + d.Month10 + d.Month11 + d.Month12) AS Amount
        FROM dbo.DividendTran d
        JOIN @Accounts a ON a.AccountId = d.AccountId
        GROUP BY d.[Year]
    ),
    OptionAmount AS (
        SELECT YEAR(st.TranDate) AS [Year],
               SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN ABS(st.MarketValue) ELSE -ABS(st.MarketValue) END) AS Amount
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.IsOption = 1 OR tt.isOption = 1
        GROUP BY YEAR(st.TranDate)
    ),
    Gain AS (
        SELECT YEAR(tld.DispositionDate) AS [Year], SUM(tld.GainLoss) AS Amount
        FROM dbo.TaxLotDisposition tld
        JOIN dbo.TaxLot tl ON tl.Id = tld.TaxLotId
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        GROUP BY YEAR(tld.DispositionDate)
    ),
    Journal AS (
        SELECT
            YEAR(ft.TranDate) AS [Year],
            SUM(CASE WHEN ftt.Description = N'Income' AND ISNULL(ft.Description, N'') NOT LIKE N'%Gross Pay Income%'
                     THEN ft.Amount ELSE 0 END) AS OtherIncome,
            SUM(CASE WHEN ftt.Description = N'Expense' AND c.ExpenseClass = 'Mandatory' THEN ft.Amount ELSE 0 END) AS MandatoryExpense,
            SUM(CASE WHEN ftt.Description = N'Expense' AND c.ExpenseClass = 'Discretionary' THEN ft.Amount ELSE 0 END) AS DiscretionaryExpense,
            SUM(CASE WHEN ftt.Description = N'Expense' AND c.ExpenseClass = 'Leisure' THEN ft.Amount ELSE 0 END) AS LeisureExpense
        FROM dbo.FinTran ft
        JOIN @Accounts a ON a.AccountId = ft.AccountId
        JOIN dbo.FinTranType ftt ON ftt.Id = ft.FinTranTypeId
        LEFT JOIN dbo.FinCatg fc ON fc.Id = ft.FinCatgId
        CROSS APPLY (SELECT CASE WHEN fc.Description LIKE N'%Leisure%' THEN 'Leisure'
                                 WHEN fc.Description LIKE N'%Discretionary%' THEN 'Discretionary'
                                 ELSE 'Mandatory' END AS ExpenseClass) c
        GROUP BY YEAR(ft.TranDate)
    ),
    Amounts AS (
        SELECT
            y.[Year],
            CAST(ISNULL(p.Amount, 0) AS decimal(18,2)) AS PayrollIncome,
            CAST(ISNULL(d.Amount, 0) AS decimal(18,2)) AS DividendIncome,
            CAST(ISNULL(o.Amount, 0) AS decimal(18,2)) AS OptionsIncome,
            CAST(ISNULL(g.Amount, 0) AS decimal(18,2)) AS CapitalGainsIncome,
            CAST(ISNULL(j.OtherIncome, 0) AS decimal(18,2)) AS OtherIncome,
            CAST(ISNULL(j.MandatoryExpense, 0) AS decimal(18,2)) AS MandatoryExpense,
            CAST(ISNULL(j.DiscretionaryExpense, 0) AS decimal(18,2)) AS DiscretionaryExpense,
            CAST(ISNULL(j.LeisureExpense, 0) AS decimal(18,2)) AS LeisureExpense
        FROM @Years y
        LEFT JOIN Payroll p ON p.[Year] = y.[Year]
        LEFT JOIN Dividend d ON d.[Year] = y.[Year]
        LEFT JOIN OptionAmount o ON o.[Year] = y.[Year]
        LEFT JOIN Gain g ON g.[Year] = y.[Year]
        LEFT JOIN Journal j ON j.[Year] = y.[Year]
    ),
    Totals AS (
        SELECT
            am.*,
            CAST(PayrollIncome + DividendIncome + OptionsIncome + CapitalGainsIncome + OtherIncome AS decimal(18,2)) AS TotalIncome,
            CAST(MandatoryExpense + DiscretionaryExpense + LeisureExpense AS decimal(18,2)) AS TotalExpense
        FROM Amounts am
    )
    SELECT
        t.[Year],
        t.PayrollIncome,
        t.DividendIncome,
        t.OptionsIncome,
        t.CapitalGainsIncome,
        t.OtherIncome,
        t.TotalIncome,
        t.MandatoryExpense,
        t.DiscretionaryExpense,
        t.LeisureExpense,
        t.TotalExpense,
        CAST(t.TotalIncome - t.TotalExpense AS decimal(18,2)) AS NetAmount,
        ix.IndexValue AS InflationIndex,
        CAST((t.TotalIncome - t.TotalExpense) * @LatestIndex / NULLIF(ix.IndexValue, 0) AS decimal(18,2)) AS AdjustedNet
    FROM Totals t
    OUTER APPLY (SELECT TOP (1) i.IndexValue FROM dbo.InflationIndex i
                 WHERE i.[Year] = t.[Year]
                 ORDER BY i.Id DESC) ix
    ORDER BY t.[Year];
END
