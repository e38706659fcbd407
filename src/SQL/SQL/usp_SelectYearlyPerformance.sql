-- usp_SelectYearlyPerformance
-- Yearly performance of one account, one row per security, for the calendar year @Year.
-- Same computation, columns and order as usp_SelectYearlyPerformanceAllAccounts (see its header for the columns),
-- which it calls narrowed to @AccountId (with the account's own PortfolioId). An unknown or NULL @AccountId gives no rows.
CREATE OR ALTER PROCEDURE dbo.usp_SelectYearlyPerformance
    @AccountId int,
    @Year int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @PortfolioId int;
    SELECT @PortfolioId = PortfolioId FROM dbo.Account WHERE Id = @AccountId;

    EXEC dbo.usp_SelectYearlyPerformanceAllAccounts
        @PortfolioId = @PortfolioId,
        @Year = @Year,
        @AccountId = @AccountId;
END
