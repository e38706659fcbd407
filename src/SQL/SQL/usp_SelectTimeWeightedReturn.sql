-- usp_SelectTimeWeightedReturn
-- Year-to-date return of one account, one row per security, from 1 January of @AsOfDate's year through @AsOfDate.
-- Same computation, columns and order as usp_SelectTimeWeightedReturnAllAccounts (see its header for the columns),
-- which it calls narrowed to @AccountId (with the account's own PortfolioId). An unknown or NULL @AccountId gives no rows.
CREATE OR ALTER PROCEDURE dbo.usp_SelectTimeWeightedReturn
    @AccountId int,
    @AsOfDate date
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @PortfolioId int;
    SELECT @PortfolioId = PortfolioId FROM dbo.Account WHERE Id = @AccountId;

    EXEC dbo.usp_SelectTimeWeightedReturnAllAccounts
        @PortfolioId = @PortfolioId,
        @AsOfDate = @AsOfDate,
        @AccountId = @AccountId;
END
