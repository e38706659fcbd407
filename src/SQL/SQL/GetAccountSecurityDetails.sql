-- GetAccountSecurityDetails: every position held in the accounts of the portfolio, with its price, market value
-- and share (percent, float) of the portfolio total; or, with @AccountId (GetAccountSecurityDetailsForAccount calls it
-- so), of that one account of the portfolio and its share of the account total.
-- Price = Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetAccountSecurityDetails
    @PortfolioId int,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Tomorrow date = DATEADD(DAY, 1, CAST(GETDATE() AS date));

    WITH Holding AS (
        SELECT COALESCE(a.Description, a.AccountNumber, N'') AS Account,
               ISNULL(s.Symbol, N'') AS Symbol,
               ISNULL(s.Description, N'') AS Security,
               p.Quantity,
               CAST(px.UnitPrice AS decimal(18, 5)) AS Price,
               CAST(p.Quantity * px.UnitPrice AS decimal(18, 2)) AS MarketValue
        FROM dbo.Position p
        JOIN dbo.Account a ON a.Id = p.AccountId
        JOIN dbo.Security s ON s.Id = p.SecurityId
        OUTER APPLY (
            SELECT TOP (1) pr.ClosePrice
            FROM dbo.Price pr
            WHERE pr.SecurityId = p.SecurityId
              AND pr.AsOfDate < @Tomorrow
            ORDER BY pr.AsOfDate DESC, pr.Id DESC
        ) lp
        CROSS APPLY (
            -- The account's cash security counts at 1 per unit
            SELECT CASE WHEN p.SecurityId = a.SecurityIdCash THEN 1
                        ELSE COALESCE(s.Price, lp.ClosePrice, 0) END AS UnitPrice
        ) px
        WHERE a.PortfolioId = @PortfolioId
          AND (@AccountId IS NULL OR a.Id = @AccountId)
          AND p.Quantity <> 0
    ),
    Total AS (
        SELECT SUM(MarketValue) AS TotalValue
        FROM Holding
    )
    SELECT h.Account,
           h.Symbol AS symbol,
           h.Security,
           h.Quantity,
           h.Price,
           h.MarketValue,
           CAST(CASE WHEN t.TotalValue = 0 THEN NULL
                     ELSE 100 * h.MarketValue / t.TotalValue END AS float) AS HoldingPercentage
    FROM Holding h
    CROSS JOIN Total t
    ORDER BY h.Account, h.Symbol;
END
