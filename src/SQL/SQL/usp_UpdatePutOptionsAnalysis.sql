-- usp_UpdatePutOptionsAnalysis
-- Updates every column of the PutOptionsAnalysis row with Id @Id (nothing when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePutOptionsAnalysis
    @Id           INT,
    @AnalysisDate DATETIME,
    @Ticker       NVARCHAR(30),
    @SecurityId   INT = NULL,
    @TargetPrice  DECIMAL(12, 4),
    @OptionCost   DECIMAL(12, 4),
    @Weeks        INT
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PutOptionsAnalysis
    SET AnalysisDate = @AnalysisDate,
        Ticker       = @Ticker,
        SecurityId   = @SecurityId,
        TargetPrice  = @TargetPrice,
        OptionCost   = @OptionCost,
        Weeks        = @Weeks
    WHERE Id = @Id;
END
