-- GetPortfolioAccountSummary: current value of every account of the portfolio that holds positions,
-- with its share of the portfolio total.
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetPortfolioAccountSummary
    @PortfolioId int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Tomorrow date = DATEADD(DAY, 1, CAST(GETDATE() AS date));

    WITH Holding AS (
        SELECT p.AccountId,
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
          AND p.Quantity <> 0
    ),
    AccountValue AS (
        SELECT AccountId, SUM(MarketValue) AS CurrentValue
        FROM Holding
        GROUP BY AccountId
    ),
    Total AS (
        SELECT SUM(CurrentValue) AS TotalValue
        FROM AccountValue
    )
    SELECT COALESCE(a.Description, a.AccountNumber, N'') AS Account,
           CAST(av.CurrentValue AS decimal(18, 2)) AS CurrentValue,
           CAST(CASE WHEN t.TotalValue = 0 THEN 0
                     ELSE 100 * av.CurrentValue / t.TotalValue END AS decimal(18, 4)) AS CurrentPercent
    FROM AccountValue av
    CROSS JOIN Total t
    JOIN dbo.Account a ON a.Id = av.AccountId
    ORDER BY Account;
END
