-- usp_SelectMissingPricesReport
-- One row per security with a non-blank Symbol: for each of the last ten calendar years (Year1 = nine
-- years back ... Year10 = the current year) the number of calendar month-ends without a dbo.Price row
-- (only month-ends up to the last completed one count), their total, and Status 'Complete' (none
-- missing) or 'Missing'. Ordered by Symbol.
CREATE OR ALTER PROCEDURE dbo.usp_SelectMissingPricesReport
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Today         DATE = CAST(GETDATE() AS DATE);
    DECLARE @FirstYear     INT  = YEAR(@Today) - 9;
    DECLARE @FirstMonthEnd DATE = EOMONTH(DATEFROMPARTS(@FirstYear, 1, 1));
    DECLARE @LastMonthEnd  DATE = EOMONTH(@Today, -1);

    WITH MonthEnds AS
    (
        SELECT @FirstMonthEnd AS MonthEnd
        WHERE @FirstMonthEnd <= @LastMonthEnd
        UNION ALL
        SELECT EOMONTH(m.MonthEnd, 1)
        FROM MonthEnds AS m
        WHERE m.MonthEnd < @LastMonthEnd
    ),
    Securities AS
    (
        SELECT s.Id, s.Symbol, s.Description
        FROM dbo.Security AS s
        WHERE s.Symbol IS NOT NULL
          AND LTRIM(RTRIM(s.Symbol)) <> N''
    ),
    Missing AS
    (
        SELECT sec.Id AS SecurityId, YEAR(m.MonthEnd) AS MissingYear
        FROM Securities AS sec
        CROSS JOIN MonthEnds AS m
        WHERE NOT EXISTS (SELECT 1 FROM dbo.Price AS p
                          WHERE p.SecurityId = sec.Id
                            AND CAST(p.AsOfDate AS DATE) = m.MonthEnd)
    )
    SELECT
        sec.Id AS SecurityId,
        sec.Symbol,
        sec.Description,
        @FirstYear + 0 AS Year1Label,
        @FirstYear + 1 AS Year2Label,
        @FirstYear + 2 AS Year3Label,
        @FirstYear + 3 AS Year4Label,
        @FirstYear + 4 AS Year5Label,
        @FirstYear + 5 AS Year6Label,
        @FirstYear + 6 AS Year7Label,
        @FirstYear + 7 AS Year8Label,
        @FirstYear + 8 AS Year9Label,
        @FirstYear + 9 AS Year10Label,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 0 THEN 1 END) AS Year1Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 1 THEN 1 END) AS Year2Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 2 THEN 1 END) AS Year3Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 3 THEN 1 END) AS Year4Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 4 THEN 1 END) AS Year5Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 5 THEN 1 END) AS Year6Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 6 THEN 1 END) AS Year7Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 7 THEN 1 END) AS Year8Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 8 THEN 1 END) AS Year9Count,
        COUNT(CASE WHEN mi.MissingYear = @FirstYear + 9 THEN 1 END) AS Year10Count,
        COUNT(mi.MissingYear) AS TotalCount,
        CAST(CASE WHEN COUNT(mi.MissingYear) = 0 THEN N'Complete' ELSE N'Missing' END AS NVARCHAR(20)) AS Status
    FROM Securities AS sec
    LEFT JOIN Missing AS mi ON mi.SecurityId = sec.Id
    GROUP BY sec.Id, sec.Symbol, sec.Description
    ORDER BY sec.Symbol, sec.Id
    OPTION (MAXRECURSION 200);
END
