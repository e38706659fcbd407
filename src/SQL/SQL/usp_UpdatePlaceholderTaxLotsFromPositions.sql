-- usp_UpdatePlaceholderTaxLotsFromPositions: brings the 'Placeholder' lots in line with the Position rows.
-- For each account and security with a position or a placeholder lot, the placeholder quantity needed is
-- position quantity - remaining quantity of the 'Open'/'Partial' lots (0 when the lots explain it all).
-- @ValidationOnly = 1: no writes; returns one row per account and security with PositionQuantity,
--   TotalTaxLotQuantity, PlaceholderQuantity, DetailedQuantity, RequiredPlaceholderQuantity and Status
--   ('Synchronized' when the lots add up to the position, else 'Out of Sync').
-- @ValidationOnly = 0: one placeholder lot (the oldest) is set to the needed quantity, Price = the position's
--   AverageCost (kept when unknown), Amount = Quantity x Price; a missing one is added (TradeDate today, AcquisitionMethod
--   'Placeholder'); placeholders no longer needed are deleted (or closed at 0 when a disposition refers to them).
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePlaceholderTaxLotsFromPositions
    @AccountId int = NULL,
    @SecurityId int = NULL,
    @ValidationOnly bit = 0
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now datetime2 = SYSUTCDATETIME();
    DECLARE @Today datetime2 = CAST(CAST(GETDATE() AS date) AS datetime2);
    DECLARE @LockResult int;

    SET @ValidationOnly = ISNULL(@ValidationOnly, 0);

    DECLARE @Pairs TABLE (
        AccountId int NOT NULL,
        SecurityId int NOT NULL,
        PositionQuantity decimal(18, 4) NOT NULL DEFAULT 0,
        AverageCost decimal(18, 4) NULL,
        DetailedQuantity decimal(18, 4) NOT NULL DEFAULT 0,
        PlaceholderQuantity decimal(18, 4) NOT NULL DEFAULT 0,
        RequiredQuantity decimal(18, 4) NOT NULL DEFAULT 0,
        KeeperId int NULL,
        PRIMARY KEY (AccountId, SecurityId)
    );

    BEGIN TRY
        -- Writes run in one transaction, one tax lot batch at a time.
        IF @ValidationOnly = 0
        BEGIN
            BEGIN TRANSACTION;

            EXEC @LockResult = sp_getapplock @Resource = N'TaxLotProcessing', @LockMode = N'Exclusive', @LockOwner = N'Transaction';
            IF @LockResult < 0
                THROW 50001, N'Tax lot processing is busy; try again.', 1;
        END

        INSERT INTO @Pairs (AccountId, SecurityId)
        SELECT p.AccountId, p.SecurityId
        FROM dbo.Position p
        WHERE (@AccountId IS NULL OR p.AccountId = @AccountId)
          AND (@SecurityId IS NULL OR p.SecurityId = @SecurityId)
        UNION
        SELECT tl.AccountId, tl.SecurityId
        FROM dbo.TaxLot tl
        WHERE tl.Status = N'Placeholder'
          AND (@AccountId IS NULL OR tl.AccountId = @AccountId)
          AND (@SecurityId IS NULL OR tl.SecurityId = @SecurityId);

        UPDATE pr
        SET PositionQuantity = pos.Quantity,
            AverageCost = pos.AverageCost
        FROM @Pairs pr
        INNER JOIN (
            SELECT
                p.AccountId,
                p.SecurityId,
                CAST(SUM(ISNULL(p.Quantity, 0)) AS decimal(18, 4)) AS Quantity,
                CAST(MAX(p.AverageCost) AS decimal(18, 4)) AS AverageCost
            FROM dbo.Position p
            GROUP BY p.AccountId, p.SecurityId
        ) pos ON pos.AccountId = pr.AccountId AND pos.SecurityId = pr.SecurityId;

        UPDATE pr
        SET DetailedQuantity = lots.DetailedQuantity,
            PlaceholderQuantity = lots.PlaceholderQuantity,
            KeeperId = lots.FirstPlaceholderId
        FROM @Pairs pr
        INNER JOIN (
            SELECT
                tl.AccountId,
                tl.SecurityId,
                SUM(CASE WHEN tl.Status IN (N'Open', N'Partial') THEN tl.RemainingQuantity ELSE 0 END) AS DetailedQuantity,
                SUM(CASE WHEN tl.Status = N'Placeholder' THEN tl.RemainingQuantity ELSE 0 END) AS PlaceholderQuantity,
                MIN(CASE WHEN tl.Status = N'Placeholder' THEN tl.Id END) AS FirstPlaceholderId
            FROM dbo.TaxLot tl
            WHERE tl.Status IN (N'Open', N'Partial', N'Placeholder')
            GROUP BY tl.AccountId, tl.SecurityId
        ) lots ON lots.AccountId = pr.AccountId AND lots.SecurityId = pr.SecurityId;

        UPDATE @Pairs
        SET RequiredQuantity = CASE WHEN PositionQuantity - DetailedQuantity > 0
                                    THEN PositionQuantity - DetailedQuantity ELSE 0 END;

        IF @ValidationOnly = 1
        BEGIN
            SELECT
                pr.AccountId,
                a.Description AS AccountName,
                pr.SecurityId,
                s.Symbol AS SecuritySymbol,
                pr.PositionQuantity,
                pr.DetailedQuantity + pr.PlaceholderQuantity AS TotalTaxLotQuantity,
                pr.PlaceholderQuantity,
                pr.DetailedQuantity,
                pr.RequiredQuantity AS RequiredPlaceholderQuantity,
                CASE WHEN pr.PositionQuantity = pr.DetailedQuantity + pr.PlaceholderQuantity
                     THEN 'Synchronized' ELSE 'Out of Sync' END AS Status
            FROM @Pairs pr
            LEFT JOIN dbo.Account a ON a.Id = pr.AccountId
            LEFT JOIN dbo.Security s ON s.Id = pr.SecurityId
            ORDER BY a.Description, s.Symbol;

            RETURN;
        END

        -- Only the kept placeholder of a pair that still needs one survives.
        UPDATE @Pairs SET KeeperId = NULL WHERE RequiredQuantity <= 0;

        -- Placeholders no longer needed: closed when a disposition refers to them, deleted otherwise.
        UPDATE tl
        SET RemainingQuantity = 0,
            Status = N'Closed',
            UpdatedAt = @Now
        FROM dbo.TaxLot tl
        INNER JOIN @Pairs pr ON pr.AccountId = tl.AccountId AND pr.SecurityId = tl.SecurityId
        WHERE tl.Status = N'Placeholder'
          AND tl.Id <> ISNULL(pr.KeeperId, 0)
          AND EXISTS (SELECT 1 FROM dbo.TaxLotDisposition d WHERE d.TaxLotId = tl.Id);

        DELETE tl
        FROM dbo.TaxLot tl
        INNER JOIN @Pairs pr ON pr.AccountId = tl.AccountId AND pr.SecurityId = tl.SecurityId
        WHERE tl.Status = N'Placeholder'
          AND tl.Id <> ISNULL(pr.KeeperId, 0);

        -- The kept placeholder takes the needed quantity and the position's average cost.
        UPDATE tl
        SET Quantity = pr.RequiredQuantity,
            RemainingQuantity = pr.RequiredQuantity,
            Price = np.Price,
            Amount = CAST(ROUND(pr.RequiredQuantity * np.Price, 2) AS decimal(18, 2)),
            UpdatedAt = @Now
        FROM dbo.TaxLot tl
        INNER JOIN @Pairs pr ON pr.KeeperId = tl.Id
        CROSS APPLY (SELECT ISNULL(pr.AverageCost, tl.Price) AS Price) np
        WHERE tl.Quantity <> pr.RequiredQuantity
           OR tl.RemainingQuantity <> pr.RequiredQuantity
           OR tl.Price <> np.Price
           OR tl.Amount <> CAST(ROUND(pr.RequiredQuantity * np.Price, 2) AS decimal(18, 2));

        -- A pair that needs a placeholder and has none gets one.
        INSERT INTO dbo.TaxLot
            (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
             AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
        SELECT
            pr.AccountId,
            pr.SecurityId,
            NULL,
            @Today,
            pr.RequiredQuantity,
            ISNULL(pr.AverageCost, 0),
            CAST(ROUND(pr.RequiredQuantity * ISNULL(pr.AverageCost, 0), 2) AS decimal(18, 2)),
            pr.RequiredQuantity,
            NULL,
            N'Placeholder',
            N'Placeholder',
            NULL,
            @Now,
            NULL
        FROM @Pairs pr
        INNER JOIN dbo.Account a ON a.Id = pr.AccountId
        INNER JOIN dbo.Security s ON s.Id = pr.SecurityId
        WHERE pr.RequiredQuantity > 0
          AND pr.KeeperId IS NULL;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
