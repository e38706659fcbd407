-- usp_SelectYearlyPerformanceAllAccounts
-- Yearly performance of all accounts of a portfolio, or of the one account @AccountId of it when given (optional,
-- default NULL: usp_SelectYearlyPerformance calls it so), one row per security, for the calendar year @Year:
--   Quantity       = shares held at 31 December
--   YearOpeningMV  = Quantity x latest ClosePrice before 1 January (YearBeginPrice)
--   YearClosingMV  = Quantity x latest ClosePrice on or before 31 December (YearEndPrice)
--   YearlyEarning  = MVChange (the price change of the shares held) + TotalDividends (DividendTran, the 12 months
--                    of the year) + NetOptionsAmount (option SecurityTran: premiums received minus premiums paid)
--                  + NetCapitalGains (TaxLotDisposition.GainLoss disposed in the year: shares sold in the year count here
--                    alone). Money put in or taken out in the year is not earning.
-- Shares: from the tax lots, as their cost is: TaxLot.Quantity traded on or before 31 December less the
-- TaxLotDisposition.Quantity of those lots disposed on or before 31 December.
CREATE OR ALTER PROCEDURE dbo.usp_SelectYearlyPerformanceAllAccounts
    @PortfolioId int,
    @Year int,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @YearStart date = DATEFROMPARTS(@Year, 1, 1);
    DECLARE @NextYearStart date = DATEFROMPARTS(@Year + 1, 1, 1);

    DECLARE @Accounts TABLE (AccountId int PRIMARY KEY);
    INSERT INTO @Accounts (AccountId)
    SELECT Id FROM dbo.Account WHERE PortfolioId = @PortfolioId AND (@AccountId IS NULL OR Id = @AccountId);

    WITH Holding AS (
        SELECT
            tl.SecurityId,
            SUM(tl.Quantity - ISNULL(sold.Quantity, 0)) AS ClosingQuantity
        FROM dbo.TaxLot tl
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        OUTER APPLY (SELECT SUM(tld.Quantity) AS Quantity
                     FROM dbo.TaxLotDisposition tld
                     WHERE tld.TaxLotId = tl.Id AND tld.DispositionDate < @NextYearStart) sold
        WHERE tl.TradeDate < @NextYearStart
        GROUP BY tl.SecurityId
    ),
    Dividend AS (
        SELECT
            d.SecurityId,
            SUM(d.Month01 + d.Month02 + d.Month03 + d.Month04 + d.Month05 + d.Month06
              + d.Month07 + d.Month08 + d.Month09 + d.Month10 + d.Month11 + d.Month12) AS TotalDividends
        FROM dbo.DividendTran d
        JOIN @Accounts a ON a.AccountId = d.AccountId
        WHERE d.[Year] = @Year
        GROUP BY d.SecurityId
    ),
    OptionAmount AS (
        SELECT
            st.SecurityId,
            SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN ABS(st.MarketValue) ELSE -ABS(st.MarketValue) END) AS NetOptionsAmount
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.TranDate >= @YearStart
          AND st.TranDate < @NextYearStart
          AND (st.IsOption = 1 OR tt.isOption = 1)
        GROUP BY st.SecurityId
    ),
    Gain AS (
        SELECT
            tl.SecurityId,
            SUM(tld.GainLoss) AS NetCapitalGains
        FROM dbo.TaxLotDisposition tld
        JOIN dbo.TaxLot tl ON tl.Id = tld.TaxLotId
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        WHERE tld.DispositionDate >= @YearStart
          AND tld.DispositionDate < @NextYearStart
        GROUP BY tl.SecurityId
    ),
    SecurityList AS (
        SELECT SecurityId FROM Holding WHERE ClosingQuantity <> 0
        UNION
        SELECT SecurityId FROM Dividend WHERE TotalDividends <> 0
        UNION
        SELECT SecurityId FROM OptionAmount WHERE NetOptionsAmount <> 0
        UNION
        SELECT SecurityId FROM Gain WHERE NetCapitalGains <> 0
    ),
    Valued AS (
        SELECT
            ISNULL(s.Symbol, N'') AS Symbol,
            ISNULL(s.Description, N'') AS SecurityDescription,
            CAST(ISNULL(h.ClosingQuantity, 0) AS decimal(18,4)) AS Quantity,
            CAST(ISNULL(bp.ClosePrice, 0) AS decimal(18,5)) AS YearBeginPrice,
            CAST(ISNULL(ep.ClosePrice, 0) AS decimal(18,5)) AS YearEndPrice,
            CAST(ISNULL(h.ClosingQuantity, 0) * ISNULL(bp.ClosePrice, 0) AS decimal(18,2)) AS YearOpeningMV,
            CAST(ISNULL(h.ClosingQuantity, 0) * ISNULL(ep.ClosePrice, 0) AS decimal(18,2)) AS YearClosingMV,
            CAST(ISNULL(d.TotalDividends, 0) AS decimal(18,2)) AS TotalDividends,
            CAST(ISNULL(o.NetOptionsAmount, 0) AS decimal(18,2)) AS NetOptionsAmount,
            CAST(ISNULL(g.NetCapitalGains, 0) AS decimal(18,2)) AS NetCapitalGains
        FROM SecurityList sl
        JOIN dbo.Security s ON s.Id = sl.SecurityId
        LEFT JOIN Holding h ON h.SecurityId = sl.SecurityId
        LEFT JOIN Dividend d ON d.SecurityId = sl.SecurityId
        LEFT JOIN OptionAmount o ON o.SecurityId = sl.SecurityId
        LEFT JOIN Gain g ON g.SecurityId = sl.SecurityId
        OUTER APPLY (SELECT TOP (1) p.ClosePrice FROM dbo.Price p
                     WHERE p.SecurityId = sl.SecurityId AND p.AsOfDate < @YearStart
                     ORDER BY p.AsOfDate DESC) bp
        OUTER APPLY (SELECT TOP (1) p.ClosePrice FROM dbo.Price p
                     WHERE p.SecurityId = sl.SecurityId AND p.AsOfDate < @NextYearStart
                     ORDER BY p.AsOfDate DESC) ep
    )
    SELECT
        Symbol,
        SecurityDescription,
        Quantity,
        YearBeginPrice,
        YearEndPrice,
        YearOpeningMV,
        YearClosingMV,
        CAST(YearClosingMV - YearOpeningMV AS decimal(18,2)) AS MVChange,
        TotalDividends,
        NetOptionsAmount,
        NetCapitalGains,
        CAST(YearClosingMV - YearOpeningMV + TotalDividends + NetOptionsAmount + NetCapitalGains AS decimal(18,2)) AS YearlyEarning
    FROM Valued
    ORDER BY Symbol;
END
