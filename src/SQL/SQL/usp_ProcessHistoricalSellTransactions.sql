-- usp_ProcessHistoricalSellTransactions (phase 2, FIFO): each sell transaction (TranType 'S') not yet processed
-- (no TaxLotDisposition with its SecurityTranId) consumes the 'Open'/'Partial' lots of its account and security
-- first in, first out (oldest TradeDate first, only lots acquired on or before the sale date; placeholder lots are
-- not consumed). Sells are taken in date order. For each lot portion a TaxLotDisposition row is written
-- (SecurityTranId = the sell, DispositionType 'Sale', Notes 'FIFO'):
--   Proceeds     = portion x sale price - the sell's fees in proportion to the portion
--   CostBasis    = portion x the lot's cost per share (AdjustedCostBasis / Quantity when set, else Price)
--   GainLoss     = Proceeds - CostBasis
--   HoldingPeriod = days from the lot's TradeDate to the sale date
--   GainLossType = 'Long-Term' when held more than one year, else 'Short-Term'
-- The lot's RemainingQuantity goes down by the portion; Status becomes 'Partial', or 'Closed' at 0.
-- A sell for which no lot is available writes nothing and stays pending for a later run.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ProcessHistoricalSellTransactions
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

    DECLARE @Portions TABLE (
        TaxLotId int PRIMARY KEY,
        TradeDate datetime2 NOT NULL,
        CostPerShare decimal(28, 10) NOT NULL,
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
            @SellFees decimal(18, 2);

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

            DELETE FROM @Portions;

            -- Oldest lots first: each lot gives what is left of the sale, up to its remaining quantity.
            INSERT INTO @Portions (TaxLotId, TradeDate, CostPerShare, Quantity)
            SELECT
                x.Id,
                x.TradeDate,
                x.CostPerShare,
                CASE WHEN x.RunningQuantity <= @SellQuantity THEN x.RemainingQuantity
                     ELSE @SellQuantity - (x.RunningQuantity - x.RemainingQuantity) END
            FROM (
                SELECT
                    tl.Id,
                    tl.TradeDate,
                    tl.RemainingQuantity,
                    CASE WHEN tl.AdjustedCostBasis IS NOT NULL AND tl.Quantity <> 0
                         THEN tl.AdjustedCostBasis / tl.Quantity
                         ELSE tl.Price END AS CostPerShare,
                    SUM(tl.RemainingQuantity) OVER (ORDER BY tl.TradeDate, tl.Id ROWS UNBOUNDED PRECEDING) AS RunningQuantity
                FROM dbo.TaxLot tl
                WHERE tl.AccountId = @SellAccountId
                  AND tl.SecurityId = @SellSecurityId
                  AND tl.Status IN (N'Open', N'Partial')
                  AND tl.RemainingQuantity > 0
                  AND CAST(tl.TradeDate AS date) <= CAST(@SellDate AS date)
            ) x
            WHERE x.RunningQuantity - x.RemainingQuantity < @SellQuantity;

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
                N'FIFO',
                @Now
            FROM @Portions p
            CROSS APPLY (
                SELECT
                    CAST(ROUND(p.Quantity * @SellPrice - @SellFees * p.Quantity / @SellQuantity, 2) AS decimal(18, 2)) AS Proceeds,
                    CAST(ROUND(p.Quantity * p.CostPerShare, 2) AS decimal(18, 2)) AS CostBasis
            ) v;

            UPDATE tl
            SET RemainingQuantity = tl.RemainingQuantity - p.Quantity,
                Status = CASE WHEN tl.RemainingQuantity - p.Quantity <= 0 THEN N'Closed' ELSE N'Partial' END,
                UpdatedAt = @Now
            FROM dbo.TaxLot tl
            INNER JOIN @Portions p ON p.TaxLotId = tl.Id;

            SET @RowNo += 1;
        END

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
