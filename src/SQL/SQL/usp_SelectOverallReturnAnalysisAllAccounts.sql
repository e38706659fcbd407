-- usp_SelectOverallReturnAnalysisAllAccounts
-- Return since acquisition of all accounts of a portfolio, or of the one account @AccountId of it when given (optional,
-- default NULL: usp_SelectOverallReturnAnalysis calls it so), one row per security ever traded, as of @AsOfDate:
--   AcquisitionDate    = first tax lot's TradeDate (else the first SecurityTran of the security)
--   CurrentQuantity    = shares of the tax lots still held (TaxLot.Quantity traded up to @AsOfDate less the
--                        TaxLotDisposition.Quantity of those lots disposed up to @AsOfDate): the shares whose cost
--                        CurrentCostBasis is
--   CurrentCostBasis   = cost of the tax lots still held (TaxLot.Amount less the cost of dispositions up to @AsOfDate)
--   CurrentMarketValue = CurrentQuantity x latest ClosePrice on or before @AsOfDate
--   TotalReturn        = UnrealizedGain + TotalDividends (all DividendTran months up to @AsOfDate)
--                        + TotalRealizedGains (TaxLotDisposition.GainLoss) + NetOptionsAmount (premiums received - paid)
--   TotalReturnPercent = TotalReturn / cost of all tax lots bought up to @AsOfDate x 100 (0 without lots)
--   AnnualizedReturnPercent = ((1 + TotalReturnPercent / 100) ^ (365.25 / DaysHeld) - 1) x 100 when held a year
--                        or more, else TotalReturnPercent.
CREATE OR ALTER PROCEDURE dbo.usp_SelectOverallReturnAnalysisAllAccounts
    @PortfolioId int,
    @AsOfDate date,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @EndDate date = DATEADD(day, 1, @AsOfDate);               -- first day after @AsOfDate

    DECLARE @Accounts TABLE (AccountId int PRIMARY KEY);
    INSERT INTO @Accounts (AccountId)
    SELECT Id FROM dbo.Account WHERE PortfolioId = @PortfolioId AND (@AccountId IS NULL OR Id = @AccountId);

    WITH Holding AS (
        SELECT
            st.SecurityId,
            MIN(st.TranDate) AS FirstTranDate
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.TranDate < @EndDate
          AND st.IsOption = 0
          AND ISNULL(tt.isOption, 0) = 0
          AND ISNULL(tt.forSecurity, 1) = 1
          AND ISNULL(tt.Mnemonic, '') <> 'DV'
        GROUP BY st.SecurityId
    ),
    Lot AS (
        SELECT
            tl.SecurityId,
            MIN(tl.TradeDate) AS FirstLotDate,
            SUM(tl.Amount) AS TotalInvested,
            SUM(tl.Amount - ISNULL(sold.CostBasis, 0)) AS CurrentCostBasis,
            SUM(tl.Quantity - ISNULL(sold.Quantity, 0)) AS CurrentQuantity
        FROM dbo.TaxLot tl
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        OUTER APPLY (SELECT SUM(tld.CostBasis) AS CostBasis, SUM(tld.Quantity) AS Quantity
                     FROM dbo.TaxLotDisposition tld
                     WHERE tld.TaxLotId = tl.Id AND tld.DispositionDate < @EndDate) sold
        WHERE tl.TradeDate < @EndDate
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
        WHERE d.[Year] < YEAR(@AsOfDate)
           OR (d.[Year] = YEAR(@AsOfDate) AND m.MonthNo <= MONTH(@AsOfDate))
        GROUP BY d.SecurityId
    ),
    OptionAmount AS (
        SELECT
            st.SecurityId,
            MIN(st.TranDate) AS FirstTranDate,
            SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN ABS(st.MarketValue) ELSE -ABS(st.MarketValue) END) AS NetOptionsAmount
        FROM dbo.SecurityTran st
        JOIN @Accounts a ON a.AccountId = st.AccountId
        JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.TranDate < @EndDate
          AND (st.IsOption = 1 OR tt.isOption = 1)
        GROUP BY st.SecurityId
    ),
    Gain AS (
        SELECT
            tl.SecurityId,
            SUM(tld.GainLoss) AS TotalRealizedGains
        FROM dbo.TaxLotDisposition tld
        JOIN dbo.TaxLot tl ON tl.Id = tld.TaxLotId
        JOIN @Accounts a ON a.AccountId = tl.AccountId
        WHERE tld.DispositionDate < @EndDate
        GROUP BY tl.SecurityId
    ),
    SecurityList AS (
        SELECT SecurityId FROM Holding
        UNION
        SELECT SecurityId FROM Lot
        UNION
        SELECT SecurityId FROM OptionAmount
    ),
    Valued AS (
        SELECT
            ISNULL(s.Symbol, N'') AS Symbol,
            ISNULL(s.Description, N'') AS SecurityDescription,
            COALESCE(l.FirstLotDate, h.FirstTranDate, o.FirstTranDate) AS AcquisitionDate,
            CAST(ISNULL(l.CurrentQuantity, 0) AS decimal(18,4)) AS CurrentQuantity,
            CAST(ISNULL(l.CurrentCostBasis, 0) AS decimal(18,2)) AS CurrentCostBasis,
            CAST(ISNULL(l.CurrentQuantity, 0) * ISNULL(cp.ClosePrice, 0) AS decimal(18,2)) AS CurrentMarketValue,
            CAST(ISNULL(l.TotalInvested, 0) AS decimal(18,2)) AS TotalInvested,
            CAST(ISNULL(d.TotalDividends, 0) AS decimal(18,2)) AS TotalDividends,
            CAST(ISNULL(g.TotalRealizedGains, 0) AS decimal(18,2)) AS TotalRealizedGains,
            CAST(ISNULL(o.NetOptionsAmount, 0) AS decimal(18,2)) AS NetOptionsAmount
        FROM SecurityList sl
        JOIN dbo.Security s ON s.Id = sl.SecurityId
        LEFT JOIN Holding h ON h.SecurityId = sl.SecurityId
        LEFT JOIN Lot l ON l.SecurityId = sl.SecurityId
        LEFT JOIN Dividend d ON d.SecurityId = sl.SecurityId
        LEFT JOIN OptionAmount o ON o.SecurityId = sl.SecurityId
        LEFT JOIN Gain g ON g.SecurityId = sl.SecurityId
        OUTER APPLY (SELECT TOP (1) p.ClosePrice FROM dbo.Price p
                     WHERE p.SecurityId = sl.SecurityId AND p.AsOfDate < @EndDate
                     ORDER BY p.AsOfDate DESC) cp
    ),
    Returned AS (
        SELECT
            v.*,
            DATEDIFF(day, v.AcquisitionDate, @AsOfDate) AS DaysHeld,
            CAST(v.CurrentMarketValue - v.CurrentCostBasis AS decimal(18,2)) AS UnrealizedGain,
            CAST(v.CurrentMarketValue - v.CurrentCostBasis + v.TotalDividends + v.TotalRealizedGains + v.NetOptionsAmount
                 AS decimal(18,2)) AS TotalReturn
        FROM Valued v
    ),
    WithPercent AS (
        SELECT
            r.*,
            CAST(CASE WHEN r.TotalInvested > 0 THEN ROUND(r.TotalReturn * 100 / r.TotalInvested, 2) ELSE 0 END
                 AS decimal(18,2)) AS TotalReturnPercent
        FROM Returned r
    )
    SELECT
        Symbol,
        SecurityDescription,
        AcquisitionDate,
        DaysHeld,
        CAST(DaysHeld / 365.25 AS decimal(18,2)) AS YearsHeld,
        CurrentQuantity,
        CurrentCostBasis,
        CurrentMarketValue,
        UnrealizedGain,
        TotalDividends,
        TotalRealizedGains,
        NetOptionsAmount,
        TotalReturn,
        TotalReturnPercent,
        CAST(CASE WHEN DaysHeld >= 365 AND TotalReturnPercent > -100
                  THEN ROUND((POWER(CAST(1 + TotalReturnPercent / 100 AS float), 365.25 / DaysHeld) - 1) * 100, 2)
                  ELSE TotalReturnPercent END AS decimal(18,2)) AS AnnualizedReturnPercent
    FROM WithPercent
    ORDER BY Symbol;
END
