-- usp_SelectPutOptionsAnalysisByDate
-- Returns the PutOptionsAnalysis rows whose AnalysisDate falls on the day of @AnalysisDate
-- (time of day ignored), with the security's description.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPutOptionsAnalysisByDate
    @AnalysisDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayStart DATETIME = CAST(CAST(@AnalysisDate AS DATE) AS DATETIME);
    DECLARE @DayEnd   DATETIME = DATEADD(DAY, 1, @DayStart);

    SELECT
        p.Id,
        p.AnalysisDate,
        CAST(ISNULL(p.Ticker, N'') AS NVARCHAR(30)) AS Ticker,
        p.SecurityId,
        s.Description AS SecurityName,
        p.TargetPrice,
        p.OptionCost,
        p.Weeks
    FROM dbo.PutOptionsAnalysis AS p
    LEFT JOIN dbo.Security AS s ON s.Id = p.SecurityId
    WHERE p.AnalysisDate >= @DayStart
      AND p.AnalysisDate < @DayEnd
    ORDER BY p.Ticker, p.Weeks, p.Id;
END
