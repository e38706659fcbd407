-- usp_SelectOverallReturnAnalysis
-- Return since acquisition of one account, one row per security ever traded, as of @AsOfDate.
-- Same computation, columns and order as usp_SelectOverallReturnAnalysisAllAccounts (see its header for the columns),
-- which it calls narrowed to @AccountId (with the account's own PortfolioId). An unknown or NULL @AccountId gives no rows.
CREATE OR ALTER PROCEDURE dbo.usp_SelectOverallReturnAnalysis
    @AccountId int,
    @AsOfDate date
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @PortfolioId int;
    SELECT @PortfolioId = PortfolioId FROM dbo.Account WHERE Id = @AccountId;

    EXEC dbo.usp_SelectOverallReturnAnalysisAllAccounts
        @PortfolioId = @PortfolioId,
        @AsOfDate = @AsOfDate,
        @AccountId = @AccountId;
END
