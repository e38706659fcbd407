-- GetPortfolioSectorAllocationForAccount: current value per sector of one account of the portfolio, with its
-- share of the account total.
-- Same computation, columns and order as GetPortfolioSectorAllocation (see its header), which it calls narrowed to
-- @AccountId. As before, an account outside @PortfolioId, or a NULL @AccountId, gives no rows.
CREATE OR ALTER PROCEDURE dbo.GetPortfolioSectorAllocationForAccount
    @PortfolioId int,
    @AccountId int
AS
BEGIN
    SET NOCOUNT ON;

    -- NULL would mean "every account" to GetPortfolioSectorAllocation; here it matches no account, as it always did
    IF @AccountId IS NULL
        SET @PortfolioId = NULL;

    EXEC dbo.GetPortfolioSectorAllocation
        @PortfolioId = @PortfolioId,
        @AccountId = @AccountId;
END
