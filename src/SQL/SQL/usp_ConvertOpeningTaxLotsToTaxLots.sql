-- usp_ConvertOpeningTaxLotsToTaxLots (phase 0): turns each opening tax lot into a TaxLot row with AcquisitionMethod
-- 'Opening Balance': TradeDate = OpeningDate, Quantity = RemainingQuantity = OpeningQuantity, Amount = OpeningCostBasis,
-- Price = cost per share, no SecurityTranId.
-- Re-runnable: an opening lot counts as converted, as in the processing-stats query, when an 'Opening Balance' lot of
-- the same account and security has its quantity (within 0.001); equal opening lots are matched one lot each.
-- @AccountId, @SecurityId: optional filters (NULL = all).
CREATE OR ALTER PROCEDURE dbo.usp_ConvertOpeningTaxLotsToTaxLots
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

        WITH OpeningLots AS (
            SELECT
                otl.Id,
                otl.AccountId,
                otl.SecurityId,
                otl.OpeningDate,
                otl.OpeningQuantity,
                otl.OpeningCostBasis,
                ROW_NUMBER() OVER (PARTITION BY otl.AccountId, otl.SecurityId, otl.OpeningQuantity
                                   ORDER BY otl.OpeningDate, otl.Id) AS SameQuantityNo
            FROM dbo.OpeningTaxLot otl
            WHERE (@AccountId IS NULL OR otl.AccountId = @AccountId)
              AND (@SecurityId IS NULL OR otl.SecurityId = @SecurityId)
        )
        INSERT INTO dbo.TaxLot
            (AccountId, SecurityId, SecurityTranId, TradeDate, Quantity, Price, Amount, RemainingQuantity,
             AdjustedCostBasis, Status, AcquisitionMethod, WashSaleAdjustment, CreatedAt, UpdatedAt)
        SELECT
            o.AccountId,
            o.SecurityId,
            NULL,
            o.OpeningDate,
            o.OpeningQuantity,
            CASE WHEN o.OpeningQuantity <> 0
                 THEN CAST(ROUND(o.OpeningCostBasis / o.OpeningQuantity, 4) AS decimal(18, 4))
                 ELSE CAST(0 AS decimal(18, 4)) END,
            o.OpeningCostBasis,
            o.OpeningQuantity,
            NULL,
            CASE WHEN o.OpeningQuantity > 0 THEN N'Open' ELSE N'Closed' END,
            N'Opening Balance',
            NULL,
            @Now,
            NULL
        FROM OpeningLots o
        INNER JOIN dbo.Account a ON a.Id = o.AccountId
        INNER JOIN dbo.Security s ON s.Id = o.SecurityId
        WHERE o.SameQuantityNo > (
            SELECT COUNT(*)
            FROM dbo.TaxLot tl
            WHERE tl.AccountId = o.AccountId
              AND tl.SecurityId = o.SecurityId
              AND tl.AcquisitionMethod = N'Opening Balance'
              AND ABS(tl.Quantity - o.OpeningQuantity) < 0.001
        )
        ORDER BY o.AccountId, o.SecurityId, o.OpeningDate, o.Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
