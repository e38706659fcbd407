-- usp_SelectTimeWeightedReturnAllAccounts
-- Year-to-date return of all accounts of a portfolio, or of the one account @AccountId of it when given (optional,
-- default NULL: usp_SelectTimeWeightedReturn calls it so), one row per security, from 1 January of @AsOfDate's year
-- through @AsOfDate:
--   BeginningMV   = shares held before 1 January x latest ClosePrice before 1 January
--   EndingMV      = shares held at @AsOfDate x latest ClosePrice on or before @AsOfDate
--   BeginningCost = cost of the tax lots still held on 1 January (TaxLot.Amount less the cost of earlier dispositions)
--   NetCashFlows  = money put into the security in the period: buys minus sells (SecurityTran MarketValue)
--   TotalReturn   = MVChange - NetCashFlows + TotalDividends + NetOptionsAmount.
--                   NetCapitalGains (TaxLotDisposition.GainLoss in the period) is shown for reference: a sale's gain is
--                   already part of MVChange - NetCashFlows and is not added twice.
--   TWRPercent    = TotalReturn / (BeginningMV + cash flows weighted by the part of the period they were invested) x 100
--                   (Modified Dietz), 0 when that base is not positive.
-- Shares: from the tax lots, as BeginningCost is: TaxLot.Quantity traded before 1 January (BeginningMV) or on or
-- before @AsOfDate (EndingMV) less the TaxLotDisposition.Quantity of those lots disposed by then.
-- Cash flows: SecurityTran rows signed by TranType.AddOrSubtract; option rows and cash dividends (DV) are not among them.
-- Dividends: DividendTran months of the year up to @AsOfDate's month. Options: premiums received minus premiums paid.
CREATE OR ALTER PROCEDURE dbo.usp_SelectTimeWeightedReturnAllAccounts
    @PortfolioId int,
    @AsOfDate date,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @PeriodStart date = DATEFROMPARTS(YEAR(@AsOfDate), 1, 1);
    DECLARE @PeriodEnd date = DATEADD(day, 1, @AsOfDate);            -- first day after the period
    DECLARE @PeriodDays int = DATEDIFF(day, @PeriodStart, @PeriodEnd);

    DECLARE @Accounts TABLE (AccountId int PRIMARY KEY);
    INSERT INTO @Accounts (AccountId)
    SELECT Id FROM dbo.Account WHERE PortfolioId = @PortfolioId AND (@AccountId IS NULL OR Id = @AccountId);

    WITH ShareTran AS (
        SELECT
            st.SecurityId,
            st.TranDate,
            CASE WHEN tt.AddOrSubtract = N'subtract' THEN -ABS(st.MarketValue) ELSE ABS(st.MarketValue) END AS CashFlow
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.TranDate < @PeriodEnd
          AND st.IsOption = 0
          AND ISNULL(tt.isOption, 0) = 0
          AND ISNULL(tt.forSecurity, 1) = 1
          AND ISNULL(tt.Mnemonic, '') <> 'DV'
    ),
    Holding AS (
        SELECT
            SecurityId,
            SUM(CASE WHEN TranDate >= @PeriodStart THEN CashFlow ELSE 0 END) AS NetCashFlows,
            SUM(CASE WHEN TranDate >= @PeriodStart
                     THEN CashFlow * DATEDIFF(day, TranDate, @PeriodEnd) / @PeriodDays
                     ELSE 0 END) AS WeightedCashFlows
        FROM ShareTran
        GROUP BY SecurityId
    ),
    Lot AS (
        SELECT
            tl.SecurityId,
            SUM(CASE WHEN tl.TradeDate < @PeriodStart THEN tl.Quantity - ISNULL(sold.OpeningQuantity, 0) ELSE 0 END) AS OpeningQuantity,
            SUM(tl.Quantity - ISNULL(sold.EndingQuantity, 0)) AS EndingQuantity,
            SUM(CASE WHEN tl.TradeDate < @PeriodStart THEN tl.Amount - ISNULL(sold.OpeningCost, 0) ELSE 0 END) AS BeginningCost
        FROM dbo.TaxLot tl
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        OUTER APPLY (SELECT SUM(CASE WHEN tld.DispositionDate < @PeriodStart THEN tld.Quantity ELSE 0 END) AS OpeningQuantity,
                            SUM(CASE WHEN tld.DispositionDate < @PeriodStart THEN tld.CostBasis ELSE 0 END) AS OpeningCost,
                            SUM(tld.Quantity) AS EndingQuantity
                     FROM dbo.TaxLotDisposition tld
                     WHERE tld.TaxLotId = tl.Id AND tld.DispositionDate < @PeriodEnd) sold
        WHERE tl.TradeDate < @PeriodEnd
        GROUP BY tl.SecurityId
    ),
    Dividend AS (
        SELECT
            d.SecurityId,
            SUM(m.Amount) AS TotalDividends
        FROM dbo.DividendTran d
        JOIN @Accounts a ON a.AccountId = d.AccountId
        CROSS APPLY (VALUES (1, d.Month01), (2, d.Month02), (3, d.Month03), (4, d.Month04),
                            (5, d.Month05), (6, d.Month06), (7, d.Month07), (8, d.Month08),
                            (9, d.Month09), (10, d.Month10), (11, d.Month11), (12, d.Month12)) m (MonthNo, Amount)
        WHERE d.[Year] = YEAR(@AsOfDate)
          AND m.MonthNo <= MONTH(@AsOfDate)
        GROUP BY d.SecurityId
    ),
    OptionAmount AS (
        SELECT
            st.SecurityId,
            SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN ABS(st.MarketValue) ELSE -ABS(st.MarketValue) END) AS NetOptionsAmount
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.TranDate >= @PeriodStart
          AND st.TranDate < @PeriodEnd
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
        WHERE tld.DispositionDate >= @PeriodStart
          AND tld.DispositionDate < @PeriodEnd
        GROUP BY tl.SecurityId
    ),
    SecurityList AS (
        SELECT SecurityId FROM Holding WHERE NetCashFlows <> 0
        UNION
        SELECT SecurityId FROM Lot WHERE OpeningQuantity <> 0 OR EndingQuantity <> 0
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
            CAST(ISNULL(l.OpeningQuantity, 0) AS decimal(18,4)) AS OpeningQuantity,
            CAST(ISNULL(l.EndingQuantity, 0) AS decimal(18,4)) AS EndingQuantity,
            CAST(ISNULL(l.BeginningCost, 0) AS decimal(18,2)) AS BeginningCost,
            CAST(ISNULL(l.OpeningQuantity, 0) * ISNULL(bp.ClosePrice, 0) AS decimal(18,2)) AS BeginningMV,
            CAST(ISNULL(l.EndingQuantity, 0) * ISNULL(ep.ClosePrice, 0) AS decimal(18,2)) AS EndingMV,
            CAST(ISNULL(d.TotalDividends, 0) AS decimal(18,2)) AS TotalDividends,
            CAST(ISNULL(o.NetOptionsAmount, 0) AS decimal(18,2)) AS NetOptionsAmount,
            CAST(ISNULL(g.NetCapitalGains, 0) AS decimal(18,2)) AS NetCapitalGains,
            CAST(ISNULL(h.NetCashFlows, 0) AS decimal(18,2)) AS NetCashFlows,
            CAST(ISNULL(h.WeightedCashFlows, 0) AS decimal(18,2)) AS WeightedCashFlows
        FROM SecurityList sl
        JOIN dbo.Security s ON s.Id = sl.SecurityId
        LEFT JOIN Holding h ON h.SecurityId = sl.SecurityId
        LEFT JOIN Lot l ON l.SecurityId = sl.SecurityId
        LEFT JOIN Dividend d ON d.SecurityId = sl.SecurityId
        LEFT JOIN OptionAmount o ON o.SecurityId = sl.SecurityId
        LEFT JOIN Gain g ON g.SecurityId = sl.SecurityId
        OUTER APPLY (SELECT TOP (1) p.ClosePrice FROM dbo.Price p
                     WHERE p.SecurityId = sl.SecurityId AND p.AsOfDate < @PeriodStart
                     ORDER BY p.AsOfDate DESC) bp
        OUTER APPLY (SELECT TOP (1) p.ClosePrice FROM dbo.Price p
                     WHERE p.SecurityId = sl.SecurityId AND p.AsOfDate < @PeriodEnd
                     ORDER BY p.AsOfDate DESC) ep
    ),
    Result AS (
        SELECT
            v.*,
            CAST(v.EndingMV - v.BeginningMV AS decimal(18,2)) AS MVChange,
            CAST(v.EndingMV - v.BeginningMV - v.NetCashFlows + v.TotalDividends + v.NetOptionsAmount AS decimal(18,2)) AS TotalReturn
        FROM Valued v
    )
    SELECT
        Symbol,
        SecurityDescription,
        OpeningQuantity,
        EndingQuantity,
        BeginningCost,
        BeginningMV,
        EndingMV,
        MVChange,
        TotalDividends,
        NetOptionsAmount,
        NetCapitalGains,
        TotalReturn,
        NetCashFlows,
        CAST(CASE WHEN BeginningMV + WeightedCashFlows > 0
                  THEN ROUND(TotalReturn * 100 / (BeginningMV + WeightedCashFlows), 2)
                  ELSE 0 END AS decimal(18,2)) AS TWRPercent
    FROM Result
    ORDER BY Symbol;
END
