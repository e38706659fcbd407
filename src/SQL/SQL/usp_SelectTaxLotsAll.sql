-- usp_SelectTaxLotsAll: every tax lot, with every mapped TaxLot column (read through FromSqlRaw on the TaxLot DbSet).
-- AccountName and SecuritySymbol are display columns that EF ignores; the controller fills them itself.
CREATE OR ALTER PROCEDURE dbo.usp_SelectTaxLotsAll
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        tl.Id,
        tl.AccountId,
        tl.SecurityId,
        tl.SecurityTranId,
        tl.TradeDate,
        tl.Quantity,
        tl.Price,
        tl.Amount,
        tl.RemainingQuantity,
        tl.AdjustedCostBasis,
        tl.Status,
        tl.AcquisitionMethod,
        tl.WashSaleAdjustment,
        tl.CreatedAt,
        tl.UpdatedAt,
        a.Description AS AccountName,
        s.Symbol AS SecuritySymbol
    FROM dbo.TaxLot tl
    LEFT JOIN dbo.Account a ON a.Id = tl.AccountId
    LEFT JOIN dbo.Security s ON s.Id = tl.SecurityId
    ORDER BY tl.AccountId, tl.SecurityId, tl.TradeDate, tl.Id;
END
