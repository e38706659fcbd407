-- usp_SelectCallOptionsAnalysis
-- Returns the CallOptionsAnalysis row with Id @Id (no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectCallOptionsAnalysis
    @Id INT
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
    WHERE c.Id = @Id;
END
