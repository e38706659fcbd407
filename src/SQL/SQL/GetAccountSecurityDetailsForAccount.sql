-- GetAccountSecurityDetailsForAccount: every position held in one account of the portfolio, with its price,
-- market value and share (percent, float) of the account total: GetAccountSecurityDetails narrowed to @AccountId.
CREATE OR ALTER PROCEDURE dbo.GetAccountSecurityDetailsForAccount
    @PortfolioId int,
    @AccountId int
AS
BEGIN
    SET NOCOUNT ON;

    -- A NULL account matches no account, as before (NULL means every account to GetAccountSecurityDetails)
    IF @AccountId IS NULL
        SET @PortfolioId = NULL;

    EXEC dbo.GetAccountSecurityDetails @PortfolioId = @PortfolioId, @AccountId = @AccountId;
END
