-- usp_SelectTaxLot: one tax lot by Id, with every mapped TaxLot column (no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectTaxLot
    @Id int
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
    WHERE tl.Id = @Id;
END
