-- usp_CreatePlaceholderTaxLots: for each position (Quantity > 0) whose quantity is not fully explained by its
-- 'Open'/'Partial'/'Placeholder' lots, adds one lot with Status 'Placeholder' for the difference: Quantity =
-- RemainingQuantity = position quantity - remaining lot quantity, Price = the position's AverageCost (0 when unknown),
-- TradeDate = today, no SecurityTranId, AcquisitionMethod 'Placeholder'.
-- Re-runnable: a position that already has a placeholder lot is left to usp_UpdatePlaceholderTaxLotsFromPositions.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_CreatePlaceholderTaxLots
    @AccountId int = NULL,
    @SecurityId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now datetime2 = SYSUTCDATETIME();
    DECLARE @Today datetime2 = CAST(CAST(GETDATE() AS date) AS datetime2);
    DECLARE @LockResult int;

    BEGIN TRY
        BEGIN TRANSACTION;

        -- One tax lot batch at a time, so that two runs cannot write the same lots twice.
        EXEC @LockResult = sp_getapplock @Resource = N'TaxLotProcessing', @LockMode = N'Exclusive', @LockOwner = N'Transaction';
        IF @LockResult < 0
            THROW 50001, N'Tax lot processing is busy; try again.', 1;

        WITH Positions AS (
            SELECT
                p.AccountId,
                p.SecurityId,
                CAST(SUM(ISNULL(p.Quantity, 0)) AS decimal(18, 4)) AS Quantity,
                CAST(MAX(p.AverageCost) AS decimal(18, 4)) AS AverageCost
            FROM dbo.Position p
            WHERE (@AccountId IS NULL OR p.AccountId = @AccountId)
              AND (@SecurityId IS NULL OR p.SecurityId = @SecurityId)
            GROUP BY p.AccountId, p.SecurityId
        ),
        Lots AS (
            SELECT
                tl.AccountId,
                tl.SecurityId,
                SUM(tl.RemainingQuantity) AS RemainingQuantity
            FROM dbo.TaxLot tl
            WHERE tl.Status IN (N'Open', N'Partial', N'Placeholder')
              AND (@AccountId IS NULL OR tl.AccountId = @AccountId)
              AND (@SecurityId IS NULL OR tl.SecurityId = @SecurityId)
            GROUP BY tl.AccountId, tl.SecurityId
        )
        INSERT INTO dbo.TaxLot
            (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
             AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
        SELECT
            pos.AccountId,
            pos.SecurityId,
            NULL,
            @Today,
            g.Uncovered,
            ISNULL(pos.AverageCost, 0),
            CAST(ROUND(g.Uncovered * ISNULL(pos.AverageCost, 0), 2) AS decimal(18, 2)),
            g.Uncovered,
            NULL,
            N'Placeholder',
            N'Placeholder',
            NULL,
            @Now,
            NULL
        FROM Positions pos
        INNER JOIN dbo.Account a ON a.Id = pos.AccountId
        INNER JOIN dbo.Security s ON s.Id = pos.SecurityId
        LEFT JOIN Lots l ON l.AccountId = pos.AccountId AND l.SecurityId = pos.SecurityId
        CROSS APPLY (SELECT pos.Quantity - ISNULL(l.RemainingQuantity, 0) AS Uncovered) g
        WHERE pos.Quantity > 0
          AND g.Uncovered > 0
          AND NOT EXISTS (
              SELECT 1
              FROM dbo.TaxLot x
              WHERE x.AccountId = pos.AccountId
                AND x.SecurityId = pos.SecurityId
                AND x.Status = N'Placeholder'
          );

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
