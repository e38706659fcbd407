-- usp_SelectSecurityTranSummary
-- Returns one row per security traded in account @AccountId between @StartDate and @EndDate (inclusive,
-- time part kept): transaction count, net quantity and net market value (each signed by
-- TranType.AddOrSubtract: 'subtract' counts negative, anything else positive), first and last TranDate.
-- Columns are exactly the properties of SecurityTranSummary (src/Models/SecurityTranSummary.cs).
CREATE OR ALTER PROCEDURE dbo.usp_SelectSecurityTranSummary
    @AccountId INT,
    @StartDate DATETIME,
    @EndDate   DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        st.AccountId                                  AS AccountId,
        MAX(a.[Description])                          AS AccountDescription,
        st.SecurityId                                 AS SecurityId,
        MAX(s.Symbol)                                 AS Symbol,
        MAX(s.[Description])                          AS SecurityDescription,
        CAST(COUNT(*) AS INT)                         AS TranCount,
        CAST(ISNULL(SUM(CASE WHEN tt.AddOrSubtract = N'subtract'
                             THEN -st.Quantity ELSE st.Quantity END), 0) AS DECIMAL(18,4))
                                                      AS TotalQuantity,
        CAST(ISNULL(SUM(CASE WHEN tt.AddOrSubtract = N'subtract'
                             THEN -st.MarketValue ELSE st.MarketValue END), 0) AS DECIMAL(18,2))
                                                      AS TotalMarketValue,
        MIN(st.TranDate)                              AS FirstTranDate,
        MAX(st.TranDate)                              AS LastTranDate
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.Account  AS a  ON a.Id  = st.AccountId
    LEFT JOIN dbo.Security AS s  ON s.Id  = st.SecurityId
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND st.TranDate >= @StartDate
      AND st.TranDate <= @EndDate
    GROUP BY st.AccountId, st.SecurityId
    ORDER BY MAX(s.Symbol), st.SecurityId;
END
