-- usp_SelectCallOptionsAnalysisByDateAndTicker
-- Returns the CallOptionsAnalysis rows of ticker @Ticker whose AnalysisDate falls on the day of @AnalysisDate
-- (time of day ignored), with the security's description and the covered-call figures per share:
--   Investment       = CurrentCost - OptionCost  (share price paid less the call premium received)
--   GainLoss         = TargetPrice - Investment  (result when the shares are called away at TargetPrice)
--   ReturnPercentage = GainLoss / Investment * 100 (0 when Investment is 0)
CREATE OR ALTER PROCEDURE dbo.usp_SelectCallOptionsAnalysisByDateAndTicker
    @AnalysisDate DATETIME,
    @Ticker       NVARCHAR(30)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayStart DATETIME = CAST(CAST(@AnalysisDate AS DATE) AS DATETIME);
    DECLARE @DayEnd   DATETIME = DATEADD(DAY, 1, @DayStart);

    SELECT
        c.Id,
        c.AnalysisDate,
        c.SecurityId,
        CAST(ISNULL(c.Ticker, N'') AS NVARCHAR(30)) AS Ticker,
        s.Description AS SecurityName,
        c.TargetPrice,
        c.OptionCost,
        c.CurrentCost,
        c.Weeks,
        CAST(x.Investment AS DECIMAL(18, 4)) AS Investment,
        CAST(CASE WHEN x.Investment = 0 THEN 0
                  ELSE (c.TargetPrice - x.Investment) * 100.0 / x.Investment
             END AS DECIMAL(28, 4)) AS ReturnPercentage,
        CAST(c.TargetPrice - x.Investment AS DECIMAL(18, 4)) AS GainLoss
    FROM dbo.CallOptionsAnalysis AS c
    CROSS APPLY (SELECT c.CurrentCost - c.OptionCost AS Investment) AS x
    LEFT JOIN dbo.Security AS s ON s.Id = c.SecurityId
    WHERE c.AnalysisDate >= @DayStart
      AND c.AnalysisDate < @DayEnd
      AND UPPER(c.Ticker) = UPPER(@Ticker)
    ORDER BY c.Ticker, c.Weeks, c.Id;
END
