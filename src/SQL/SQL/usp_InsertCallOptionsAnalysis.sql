-- usp_InsertCallOptionsAnalysis
-- Inserts one CallOptionsAnalysis row; @Id returns the new Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertCallOptionsAnalysis
    @AnalysisDate DATETIME,
    @Ticker       NVARCHAR(30),
    @SecurityId   INT = NULL,
    @CurrentCost  DECIMAL(12, 4),
    @TargetPrice  DECIMAL(12, 4),
    @OptionCost   DECIMAL(12, 4),
    @Weeks        INT,
    @Id           INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.CallOptionsAnalysis
        (AnalysisDate, Ticker, SecurityId, CurrentCost, TargetPrice, OptionCost, Weeks)
    VALUES
        (@AnalysisDate, @Ticker, @SecurityId, @CurrentCost, @TargetPrice, @OptionCost, @Weeks);

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
