-- usp_UpdateCallOptionsAnalysis
-- Updates every column of the CallOptionsAnalysis row with Id @Id (nothing when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_UpdateCallOptionsAnalysis
    @Id           INT,
    @AnalysisDate DATETIME,
    @Ticker       NVARCHAR(30),
    @SecurityId   INT = NULL,
    @CurrentCost  DECIMAL(12, 4),
    @TargetPrice  DECIMAL(12, 4),
    @OptionCost   DECIMAL(12, 4),
    @Weeks        INT
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.CallOptionsAnalysis
    SET AnalysisDate = @AnalysisDate,
        Ticker       = @Ticker,
        SecurityId   = @SecurityId,
        CurrentCost  = @CurrentCost,
        TargetPrice  = @TargetPrice,
        OptionCost   = @OptionCost,
        Weeks        = @Weeks
    WHERE Id = @Id;
END
