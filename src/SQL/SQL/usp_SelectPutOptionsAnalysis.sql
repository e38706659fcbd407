-- usp_SelectPutOptionsAnalysis
-- Returns the PutOptionsAnalysis row with Id @Id (no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectPutOptionsAnalysis
    @Id INT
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
    WHERE p.Id = @Id;
END
