-- usp_InsertPutOptionsAnalysis
-- Inserts one PutOptionsAnalysis row; @Id returns the new Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPutOptionsAnalysis
    @AnalysisDate DATETIME,
    @Ticker       NVARCHAR(30),
    @SecurityId   INT = NULL,
    @TargetPrice  DECIMAL(12, 4),
    @OptionCost   DECIMAL(12, 4),
    @Weeks        INT,
    @Id           INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.PutOptionsAnalysis
        (AnalysisDate, Ticker, SecurityId, TargetPrice, OptionCost, Weeks)
    VALUES
        (@AnalysisDate, @Ticker, @SecurityId, @TargetPrice, @OptionCost, @Weeks);

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
