-- GetYearlyAccountCatgSumm
-- Income and expense of one account of a portfolio for one calendar year: FinTran amounts per section and FinCatg,
-- one column per month, the year's total and its share of the section's total within the account.
-- Same computation, columns and order as GetYearlyPortfolioCatgSumm (see its header), which it calls narrowed to
-- @AccountId. As before, an account outside @PortfolioId, or a NULL @AccountId, gives no rows.
CREATE OR ALTER PROCEDURE dbo.GetYearlyAccountCatgSumm
    @PortfolioId int,
    @AccountId int,
    @Year int
AS
BEGIN
    SET NOCOUNT ON;

    -- NULL would mean "every account" to GetYearlyPortfolioCatgSumm; here it matches no account, as it always did
    IF @AccountId IS NULL
        SET @PortfolioId = NULL;

    EXEC dbo.GetYearlyPortfolioCatgSumm
        @PortfolioId = @PortfolioId,
        @Year = @Year,
        @AccountId = @AccountId;
END
