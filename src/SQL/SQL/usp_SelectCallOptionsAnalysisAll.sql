-- usp_SelectCallOptionsAnalysisAll
-- Returns every CallOptionsAnalysis row, newest analysis date first.
CREATE OR ALTER PROCEDURE dbo.usp_SelectCallOptionsAnalysisAll
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        c.Id,
        c.AnalysisDate,
        CAST(ISNULL(c.Ticker, N'') AS NVARCHAR(30)) AS Ticker,
        c.SecurityId,
        c.CurrentCost,
        c.TargetPrice,
        c.OptionCost,
        c.Weeks
    FROM dbo.CallOptionsAnalysis AS c
    ORDER BY c.AnalysisDate DESC, c.Ticker, c.Id;
END
