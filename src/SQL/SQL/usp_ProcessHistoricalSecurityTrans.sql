-- usp_ProcessHistoricalSecurityTrans (phase 1, FIFO): creates one TaxLot per buy transaction (TranType 'B' Buy or
-- 'DI' Dividend Reinvest) with SecurityTranId = the transaction's Id. A transaction that already has a lot is skipped,
-- so the procedure is re-runnable.
-- Lot: TradeDate = TranDate, Quantity = RemainingQuantity = the bought quantity, Price = the transaction price
-- (MarketValue / Quantity when the price is 0), Amount = Quantity x Price, AdjustedCostBasis = Amount + fees when the
-- buy has fees, Status 'Open', AcquisitionMethod 'Purchase' or 'Dividend Reinvestment'.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ProcessHistoricalSecurityTrans
    @AccountId int = NULL,
    @SecurityId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now datetime2 = SYSUTCDATETIME();
    DECLARE @LockResult int;

    BEGIN TRY
        BEGIN TRANSACTION;

        -- One tax lot batch at a time, so that two runs cannot write the same lots twice.
        EXEC @LockResult = sp_getapplock @Resource = N'TaxLotProcessing', @LockMode = N'Exclusive', @LockOwner = N'Transaction';
        IF @LockResult < 0
            THROW 50001, N'Tax lot processing is busy; try again.', 1;

        INSERT INTO dbo.TaxLot
            (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
             AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
        SELECT
            st.AccountId,
            st.SecurityId,
            st.Id,
            st.TranDate,
            b.Quantity,
            b.Price,
            b.Amount,
            b.Quantity,
            CASE WHEN b.Fees <> 0 THEN b.Amount + b.Fees ELSE NULL END,
            CASE WHEN b.Quantity > 0 THEN N'Open' ELSE N'Closed' END,
            CASE tt.Mnemonic WHEN 'DI' THEN N'Dividend Reinvestment' ELSE N'Purchase' END,
            NULL,
            @Now,
            NULL
        FROM dbo.SecurityTran st
        INNER JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
        INNER JOIN dbo.Account a ON a.Id = st.AccountId
        INNER JOIN dbo.Security s ON s.Id = st.SecurityId
        CROSS APPLY (
            SELECT
                ABS(st.Quantity) AS Quantity,
                CASE WHEN st.Price <> 0 THEN ABS(st.Price)
                     WHEN st.Quantity <> 0 THEN CAST(ROUND(ABS(st.MarketValue) / ABS(st.Quantity), 4) AS decimal(18, 4))
                     ELSE CAST(0 AS decimal(18, 4)) END AS Price,
                ABS(ISNULL(st.Fees, 0)) AS Fees
        ) p
        CROSS APPLY (
            SELECT
                p.Quantity,
                p.Price,
                CAST(ROUND(p.Quantity * p.Price, 2) AS decimal(18, 2)) AS Amount,
                p.Fees
        ) b
        WHERE tt.Mnemonic IN ('B', 'DI')
          AND (@AccountId IS NULL OR st.AccountId = @AccountId)
          AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId)
          AND NOT EXISTS (SELECT 1 FROM dbo.TaxLot x WHERE x.SecurityTranId = st.Id)
        ORDER BY st.TranDate, st.Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
