-- usp_SelectMissingMonthEndPricesExcludingErrors
-- Lists the (security, month-end) pairs still to fetch: every security with a non-blank Symbol
-- (with @PositionOnly = 1 only those held in a position, Position.Quantity > 0) crossed with every
-- calendar month-end of the last ten calendar years (from 31 January of the year nine years back up to
-- the last completed month-end), keeping the pairs that have neither a dbo.Price row nor a
-- dbo.TwelveDataError row for that SecurityId and date. Ordered by Symbol and date.
CREATE OR ALTER PROCEDURE dbo.usp_SelectMissingMonthEndPricesExcludingErrors
    @PositionOnly BIT = 0
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Today         DATE = CAST(GETDATE() AS DATE);
    DECLARE @FirstMonthEnd DATE = EOMONTH(DATEFROMPARTS(YEAR(@Today) - 9, 1, 1));
    DECLARE @LastMonthEnd  DATE = EOMONTH(@Today, -1);

    WITH MonthEnds AS
    (
        SELECT @FirstMonthEnd AS MonthEnd
        WHERE @FirstMonthEnd <= @LastMonthEnd
        UNION ALL
        SELECT EOMONTH(m.MonthEnd, 1)
        FROM MonthEnds AS m
        WHERE m.MonthEnd < @LastMonthEnd
    )
    SELECT
        s.Id AS SecurityId,
        s.Symbol,
        s.Description,
        m.MonthEnd AS MissingMonthEndDate
    FROM dbo.Security AS s
    CROSS JOIN MonthEnds AS m
    WHERE s.Symbol IS NOT NULL
      AND LTRIM(RTRIM(s.Symbol)) <> N''
      AND (ISNULL(@PositionOnly, 0) = 0
           OR EXISTS (SELECT 1 FROM dbo.Position AS po WHERE po.SecurityId = s.Id AND po.Quantity > 0))
      AND NOT EXISTS (SELECT 1 FROM dbo.Price AS p
                      WHERE p.SecurityId = s.Id
                        AND CAST(p.AsOfDate AS DATE) = m.MonthEnd)
      AND NOT EXISTS (SELECT 1 FROM dbo.TwelveDataError AS e
                      WHERE e.SecurityId = s.Id
                        AND e.AsOfDate = m.MonthEnd)
    ORDER BY s.Symbol, m.MonthEnd
    OPTION (MAXRECURSION 200);
END
