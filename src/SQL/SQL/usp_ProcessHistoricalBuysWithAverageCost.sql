-- usp_ProcessHistoricalBuysWithAverageCost (phase 1, average cost): under the average cost method each purchase is
-- still recorded at its actual cost, so the buy lots are created exactly as in the FIFO phase 1 (one TaxLot per 'B'
-- or 'DI' transaction, SecurityTranId = its Id, re-runnable). The averaging happens when shares are sold, in
-- usp_ProcessHistoricalSellsWithAverageCost, which also restates the lots still held at the average cost.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ProcessHistoricalBuysWithAverageCost
    @AccountId int = NULL,
    @SecurityId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.usp_ProcessHistoricalSecurityTrans @AccountId, @SecurityId;
END
