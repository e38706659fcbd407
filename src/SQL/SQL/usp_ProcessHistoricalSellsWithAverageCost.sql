-- usp_ProcessHistoricalSellsWithAverageCost (phase 2, average cost): like usp_ProcessHistoricalSellTransactions, each
-- sell transaction (TranType 'S') not yet processed (no TaxLotDisposition with its SecurityTranId), in date order,
-- consumes the 'Open'/'Partial' lots of its account and security acquired on or before the sale date, oldest first
-- (which shares are sold, and so the holding period, is first in, first out; placeholder lots are not consumed).
-- The cost basis is the average cost per share of all those lots at the time of the sale:
--   average = sum(RemainingQuantity x cost per share) / sum(RemainingQuantity),
--   cost per share = AdjustedCostBasis / Quantity when set, else Price.
-- For each lot portion a TaxLotDisposition row is written (SecurityTranId = the sell, DispositionType 'Sale',
-- Notes 'Average Cost'): Proceeds = portion x sale price - the sell's fees in proportion to the portion,
-- CostBasis = portion x average, GainLoss = Proceeds - CostBasis, HoldingPeriod = days held,
-- GainLossType 'Long-Term' when held more than one year, else 'Short-Term'.
-- The lot's RemainingQuantity goes down by the portion; Status becomes 'Partial', or 'Closed' at 0. The lots still
-- held then carry the average: AdjustedCostBasis = Quantity x average, so later purchases average in correctly.
-- A sell for which no lot is available writes nothing and stays pending for a later run.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ProcessHistoricalSellsWithAverageCost
    @AccountId int = NULL,
    @SecurityId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now datetime2 = SYSUTCDATETIME();
    DECLARE @LockResult int;

    DECLARE @Sells TABLE (
        RowNo int IDENTITY(1, 1) PRIMARY KEY,
        SecurityTranId int NOT NULL,
        AccountId int NOT NULL,
        SecurityId int NOT NULL,
        TranDate datetime2 NOT NULL,
        Quantity decimal(18, 4) NOT NULL,
        Price decimal(18, 4) NOT NULL,
        Fees decimal(18, 2) NOT NULL
    );

    DECLARE @Lots TABLE (
        TaxLotId int PRIMARY KEY,
        TradeDate datetime2 NOT NULL,
        RemainingQuantity decimal(18, 4) NOT NULL,
        CostPerShare decimal(28, 10) NOT NULL,
        RunningQuantity decimal(18, 4) NOT NULL
    );

    DECLARE @Portions TABLE (
        TaxLotId int PRIMARY KEY,
        TradeDate datetime2 NOT NULL,
        Quantity decimal(18, 4) NOT NULL
    );

    DECLARE @RowNo int = 1,
            @LastRowNo int,
            @SellId int,
            @SellAccountId int,
            @SellSecurityId int,
            @SellDate datetime2,
            @SellQuantity decimal(18, 4),
            @SellPrice decimal(18, 4),
            @SellFees decimal(18, 2),
            @AverageCost decimal(28, 10);

    BEGIN TRY
        BEGIN TRANSACTION;

        -- One tax lot batch at a time, so that two runs cannot write the same lots twice.
        EXEC @LockResult = sp_getapplock @Resource = N'TaxLotProcessing', @LockMode = N'Exclusive', @LockOwner = N'Transaction';
        IF @LockResult < 0
            THROW 50001, N'Tax lot processing is busy; try again.', 1;

        INSERT INTO @Sells (SecurityTranId, AccountId, SecurityId, TranDate, Quantity, Price, Fees)
        SELECT
            st.Id,
            st.AccountId,
            st.SecurityId,
            st.TranDate,
            ABS(st.Quantity),
            CASE WHEN st.Price <> 0 THEN ABS(st.Price)
                 ELSE CAST(ROUND(ABS(st.MarketValue) / NULLIF(ABS(st.Quantity), 0), 4) AS decimal(18, 4)) END,
            ABS(ISNULL(st.Fees, 0))
        FROM dbo.SecurityTran st
        INNER JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        WHERE tt.Mnemonic = 'S'
          AND st.Quantity <> 0
          AND (@AccountId IS NULL OR st.AccountId = @AccountId)
          AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId)
          AND NOT EXISTS (SELECT 1 FROM dbo.TaxLotDisposition d WHERE d.SecurityTranId = st.Id)
        ORDER BY st.TranDate, st.Id;

        SET @LastRowNo = ISNULL((SELECT MAX(RowNo) FROM @Sells), 0);

        WHILE @RowNo <= @LastRowNo
        BEGIN
            SELECT
                @SellId = SecurityTranId,
                @SellAccountId = AccountId,
                @SellSecurityId = SecurityId,
                @SellDate = TranDate,
                @SellQuantity = Quantity,
                @SellPrice = Price,
                @SellFees = Fees
            FROM @Sells
            WHERE RowNo = @RowNo;

            DELETE FROM @Lots;
            DELETE FROM @Portions;

            -- The lots held at the time of the sale, oldest first.
            INSERT INTO @Lots (TaxLotId, TradeDate, RemainingQuantity, CostPerShare, RunningQuantity)
            SELECT
                tl.Id,
                tl.TradeDate,
                tl.RemainingQuantity,
                CASE WHEN tl.AdjustedCostBasis IS NOT NULL AND tl.Quantity <> 0
                     THEN tl.AdjustedCostBasis / tl.Quantity
                     ELSE tl.Price END,
                SUM(tl.RemainingQuantity) OVER (ORDER BY tl.TradeDate, tl.Id ROWS UNBOUNDED PRECEDING)
            FROM dbo.TaxLot tl
            WHERE tl.AccountId = @SellAccountId
              AND tl.SecurityId = @SellSecurityId
              AND tl.Status IN (N'Open', N'Partial')
              AND tl.RemainingQuantity > 0
              AND CAST(tl.TradeDate AS date) <= CAST(@SellDate AS date);

            SELECT @AverageCost = SUM(l.RemainingQuantity * l.CostPerShare) / NULLIF(SUM(l.RemainingQuantity), 0)
            FROM @Lots l;

            -- Oldest lots first: each lot gives what is left of the sale, up to its remaining quantity.
            INSERT INTO @Portions (TaxLotId, TradeDate, Quantity)
            SELECT
                l.TaxLotId,
                l.TradeDate,
                CASE WHEN l.RunningQuantity <= @SellQuantity THEN l.RemainingQuantity
                     ELSE @SellQuantity - (l.RunningQuantity - l.RemainingQuantity) END
            FROM @Lots l
            WHERE l.RunningQuantity - l.RemainingQuantity < @SellQuantity;

            INSERT INTO dbo.TaxLotDisposition
                (TaxLotId, SecurityTranId, DispositionType, DispositionDate, Quantity, Price, Proceeds, GainLoss,
                 CostBasis, HoldingPeriod, GainLossType, Notes, CreatedAt)
            SELECT
                p.TaxLotId,
                @SellId,
                N'Sale',
                @SellDate,
                p.Quantity,
                @SellPrice,
                v.Proceeds,
                v.Proceeds - v.CostBasis,
                v.CostBasis,
                DATEDIFF(day, CAST(p.TradeDate AS date), CAST(@SellDate AS date)),
                CASE WHEN CAST(@SellDate AS date) > DATEADD(year, 1, CAST(p.TradeDate AS date))
                     THEN N'Long-Term' ELSE N'Short-Term' END,
                N'Average Cost',
                @Now
            FROM @Portions p
            CROSS APPLY (
                SELECT
                    CAST(ROUND(p.Quantity * @SellPrice - @SellFees * p.Quantity / @SellQuantity, 2) AS decimal(18, 2)) AS Proceeds,
                    CAST(ROUND(p.Quantity * @AverageCost, 2) AS decimal(18, 2)) AS CostBasis
            ) v;

            UPDATE tl
            SET RemainingQuantity = tl.RemainingQuantity - p.Quantity,
                Status = CASE WHEN tl.RemainingQuantity - p.Quantity <= 0 THEN N'Closed' ELSE N'Partial' END,
                UpdatedAt = @Now
            FROM dbo.TaxLot tl
            INNER JOIN @Portions p ON p.TaxLotId = tl.Id;

            -- The shares still held keep the average cost per share.
            UPDATE tl
            SET AdjustedCostBasis = CAST(ROUND(tl.Quantity * @AverageCost, 2) AS decimal(18, 2)),
                UpdatedAt = @Now
            FROM dbo.TaxLot tl
            INNER JOIN @Lots l ON l.TaxLotId = tl.Id
            WHERE tl.RemainingQuantity > 0
              AND @AverageCost IS NOT NULL;

            SET @RowNo += 1;
        END

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
