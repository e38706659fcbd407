-- usp_ProcessAllTaxLotPhases: runs the tax lot phases in order for the optional filters @AccountId, @SecurityId
-- (NULL = all):
--   phase 0  usp_ConvertOpeningTaxLotsToTaxLots
--   phase 1  usp_ProcessHistoricalBuysWithAverageCost when @UseAverageCost = 1, else usp_ProcessHistoricalSecurityTrans
--   phase 2  usp_ProcessHistoricalSellsWithAverageCost when @UseAverageCost = 1, else usp_ProcessHistoricalSellTransactions
--   phase 3  usp_ReconcileTaxLotsWithPositions, only when @IncludeReconciliation = 1
-- Each phase commits on its own and is re-runnable, so a failed run can simply be repeated.
CREATE OR ALTER PROCEDURE dbo.usp_ProcessAllTaxLotPhases
    @AccountId int = NULL,
    @SecurityId int = NULL,
    @IncludeReconciliation bit = 1,
    @UseAverageCost bit = 1
AS
BEGIN
    SET NOCOUNT ON;

    EXEC dbo.usp_ConvertOpeningTaxLotsToTaxLots @AccountId, @SecurityId;

    IF ISNULL(@UseAverageCost, 1) = 1
    BEGIN
        EXEC dbo.usp_ProcessHistoricalBuysWithAverageCost @AccountId, @SecurityId;
        EXEC dbo.usp_ProcessHistoricalSellsWithAverageCost @AccountId, @SecurityId;
    END
    ELSE
    BEGIN
        EXEC dbo.usp_ProcessHistoricalSecurityTrans @AccountId, @SecurityId;
        EXEC dbo.usp_ProcessHistoricalSellTransactions @AccountId, @SecurityId;
    END

    IF ISNULL(@IncludeReconciliation, 1) = 1
        EXEC dbo.usp_ReconcileTaxLotsWithPositions @AccountId, @SecurityId;
END
