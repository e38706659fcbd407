-- usp_SelectPutOptionsAnalysisAll
-- Returns every PutOptionsAnalysis row, newest analysis date first.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPutOptionsAnalysisAll
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        p.Id,
        p.AnalysisDate,
        CAST(ISNULL(p.Ticker, N'') AS NVARCHAR(30)) AS Ticker,
        p.SecurityId,
        p.TargetPrice,
        p.OptionCost,
        p.Weeks
    FROM dbo.PutOptionsAnalysis AS p
    ORDER BY p.AnalysisDate DESC, p.Ticker, p.Id;
END
