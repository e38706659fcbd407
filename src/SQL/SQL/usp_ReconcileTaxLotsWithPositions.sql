-- usp_ReconcileTaxLotsWithPositions (phase 3): aligns the remaining lot quantities with the Position rows.
-- 1. Where the 'Open'/'Partial' lots of an account and security that has a Position row hold more than the position
--    (a negative position counts as 0), the excess is taken off the oldest lots first (RemainingQuantity lowered,
--    Status 'Partial', or 'Closed' at 0); no disposition is written, as no sell transaction explains it.
-- 2. The 'Placeholder' lots then cover what the lots do not explain (usp_UpdatePlaceholderTaxLotsFromPositions).
-- Lots of an account and security without a Position row (or whose Position quantity is NULL) keep their
-- quantities. Re-runnable.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ReconcileTaxLotsWithPositions
    @AccountId int = NULL,
    @SecurityId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now datetime2 = SYSUTCDATETIME();
    DECLARE @LockResult int;

    DECLARE @Excess TABLE (
        AccountId int NOT NULL,
        SecurityId int NOT NULL,
        Excess decimal(18, 4) NOT NULL,
        PRIMARY KEY (AccountId, SecurityId)
    );

    BEGIN TRY
        BEGIN TRANSACTION;

        -- One tax lot batch at a time, so that two runs cannot write the same lots twice.
        EXEC @LockResult = sp_getapplock @Resource = N'TaxLotProcessing', @LockMode = N'Exclusive', @LockOwner = N'Transaction';
        IF @LockResult < 0
            THROW 50001, N'Tax lot processing is busy; try again.', 1;

        INSERT INTO @Excess (AccountId, SecurityId, Excess)
        SELECT
            pos.AccountId,
            pos.SecurityId,
            lots.DetailedQuantity - CASE WHEN pos.Quantity > 0 THEN pos.Quantity ELSE 0 END
        FROM (
            SELECT
                p.AccountId,
                p.SecurityId,
                CAST(SUM(ISNULL(p.Quantity, 0)) AS decimal(18, 4)) AS Quantity
            FROM dbo.Position p
            WHERE (@AccountId IS NULL OR p.AccountId = @AccountId)
              AND (@SecurityId IS NULL OR p.SecurityId = @SecurityId)
            GROUP BY p.AccountId, p.SecurityId
            HAVING COUNT(p.Quantity) > 0
        ) pos
        INNER JOIN (
            SELECT
                tl.AccountId,
                tl.SecurityId,
                SUM(tl.RemainingQuantity) AS DetailedQuantity
            FROM dbo.TaxLot tl
            WHERE tl.Status IN (N'Open', N'Partial')
            GROUP BY tl.AccountId, tl.SecurityId
        ) lots ON lots.AccountId = pos.AccountId AND lots.SecurityId = pos.SecurityId
        WHERE lots.DetailedQuantity > CASE WHEN pos.Quantity > 0 THEN pos.Quantity ELSE 0 END;

        -- Oldest lots first: each lot gives up what is left of the excess, up to its remaining quantity.
        UPDATE tl
        SET RemainingQuantity = tl.RemainingQuantity - r.Reduction,
            Status = CASE WHEN tl.RemainingQuantity - r.Reduction <= 0 THEN N'Closed' ELSE N'Partial' END,
            UpdatedAt = @Now
        FROM dbo.TaxLot tl
        INNER JOIN (
            SELECT
                x.Id,
                CASE WHEN x.RunningQuantity <= x.Excess THEN x.RemainingQuantity
                     ELSE x.Excess - (x.RunningQuantity - x.RemainingQuantity) END AS Reduction
            FROM (
                SELECT
                    lot.Id,
                    lot.RemainingQuantity,
                    e.Excess,
                    SUM(lot.RemainingQuantity) OVER (PARTITION BY lot.AccountId, lot.SecurityId
                                                     ORDER BY lot.TradeDate, lot.Id ROWS UNBOUNDED PRECEDING) AS RunningQuantity
                FROM dbo.TaxLot lot
                INNER JOIN @Excess e ON e.AccountId = lot.AccountId AND e.SecurityId = lot.SecurityId
                WHERE lot.Status IN (N'Open', N'Partial')
                  AND lot.RemainingQuantity > 0
            ) x
            WHERE x.RunningQuantity - x.RemainingQuantity < x.Excess
        ) r ON r.Id = tl.Id;

        EXEC dbo.usp_UpdatePlaceholderTaxLotsFromPositions @AccountId, @SecurityId, 0;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
