-- usp_GetSecurityAccountDetailedBalance: the balance of one account as of @ReportDate (the whole day counts), one
-- row per holding and a closing 'Total' row; it details the balance usp_SecurityTran_CloseBalV2 gives for the date.
-- Quantity held = quantities of the account's SecurityTran rows dated on or before the date, signed by
-- TranType.AddOrSubtract ('subtract' negative, anything else positive); option rows (SecurityTran.IsOption or
-- TranType.isOption) are left out; holdings that net to 0 are left out.
-- RowType 'Security': price = latest Price.ClosePrice on or before the date, PriceDate = its AsOfDate; without
--   such a Price row, Price is NULL, PriceDate the report date and MarketValue 0.
-- RowType 'Cash': the account's cash security (Account.SecurityIdCash); its quantity is the amount, Price NULL,
--   PriceDate the report date.
-- RowType 'Total': SecurityId, Quantity and Price NULL, MarketValue = TotalMarketValue, PercentageOfTotal 100.
-- PercentageOfTotal = MarketValue / TotalMarketValue x 100 (0 when the total is 0). No rows when nothing is held.
CREATE OR ALTER PROCEDURE dbo.usp_GetSecurityAccountDetailedBalance
    @AccountId int,
    @ReportDate datetime
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @NextDay date = DATEADD(DAY, 1, CAST(@ReportDate AS date));
    DECLARE @CashSecurityId int = (SELECT SecurityIdCash FROM dbo.Account WHERE Id = @AccountId);

    WITH Holding AS (
        SELECT st.SecurityId,
               SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN -st.Quantity ELSE st.Quantity END) AS Quantity
        FROM dbo.SecurityTran st
        LEFT JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE st.AccountId = @AccountId
          AND st.TranDate < @NextDay
          -- Option rows carry the underlying's SecurityId and a quantity of contracts, not shares
          AND st.IsOption = 0
          AND ISNULL(tt.isOption, 0) = 0
        GROUP BY st.SecurityId
        HAVING SUM(CASE WHEN tt.AddOrSubtract = N'subtract' THEN -st.Quantity ELSE st.Quantity END) <> 0
    ),
    Valued AS (
        SELECT CASE WHEN h.SecurityId = @CashSecurityId THEN N'Cash' ELSE N'Security' END AS RowType,
               h.SecurityId,
               ISNULL(s.Symbol, N'') AS Symbol,
               ISNULL(s.Description, N'') AS SecurityDescription,
               CAST(h.Quantity AS decimal(18, 4)) AS Quantity,
               CAST(CASE WHEN h.SecurityId = @CashSecurityId OR lp.AsOfDate IS NULL THEN @ReportDate
                         ELSE lp.AsOfDate END AS date) AS PriceDate,
               CASE WHEN h.SecurityId = @CashSecurityId THEN NULL
                    ELSE CAST(lp.ClosePrice AS decimal(18, 5)) END AS Price,
               CAST(CASE WHEN h.SecurityId = @CashSecurityId THEN h.Quantity
                         ELSE h.Quantity * ISNULL(lp.ClosePrice, 0) END AS decimal(18, 2)) AS MarketValue
        FROM Holding h
        LEFT JOIN dbo.Security s ON s.Id = h.SecurityId
        OUTER APPLY (
            SELECT TOP (1) pr.AsOfDate, pr.ClosePrice
            FROM dbo.Price pr
            WHERE pr.SecurityId = h.SecurityId
              AND pr.AsOfDate < @NextDay
            ORDER BY pr.AsOfDate DESC, pr.Id DESC
        ) lp
    ),
    Total AS (
        -- One row only when something is held
        SELECT SUM(MarketValue) AS TotalMarketValue
        FROM Valued
        HAVING COUNT(*) > 0
    )
    SELECT r.RowType,
           r.SecurityId,
           r.Symbol,
           r.SecurityDescription,
           r.Quantity,
           r.PriceDate,
           r.Price,
           r.MarketValue,
           r.PercentageOfTotal,
           r.TotalMarketValue
    FROM (
        SELECT v.RowType,
               v.SecurityId,
               v.Symbol,
               v.SecurityDescription,
               v.Quantity,
               v.PriceDate,
               v.Price,
               v.MarketValue,
               CAST(CASE WHEN t.TotalMarketValue = 0 THEN 0
                         ELSE 100 * v.MarketValue / t.TotalMarketValue END AS decimal(18, 4)) AS PercentageOfTotal,
               t.TotalMarketValue,
               CASE v.RowType WHEN N'Security' THEN 1 ELSE 2 END AS SortGroup
        FROM Valued v
        CROSS JOIN Total t
        UNION ALL
        SELECT N'Total',
               NULL,
               N'',
               N'Total',
               NULL,
               CAST(@ReportDate AS date),
               NULL,
               t.TotalMarketValue,
               CAST(CASE WHEN t.TotalMarketValue = 0 THEN 0 ELSE 100 END AS decimal(18, 4)),
               t.TotalMarketValue,
               3
        FROM Total t
    ) r
    ORDER BY r.SortGroup, r.Symbol;
END
