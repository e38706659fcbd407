-- GetSecuritySectorDetails: current market value of every held security per sector, over all accounts of the
-- portfolio (@AccountId NULL) or one account of it. A security's value is split over its sectors by
-- SectorAllocation.Percentage; the share without a sector is left out.
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetSecuritySectorDetails
    @PortfolioId int,
    @AccountId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Tomorrow date = DATEADD(DAY, 1, CAST(GETDATE() AS date));

    WITH Holding AS (
        SELECT p.SecurityId,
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
    SecurityValue AS (
        SELECT SecurityId, SUM(MarketValue) AS MarketValue
        FROM Holding
        GROUP BY SecurityId
    )
    SELECT s.Id AS SecurityId,
           ISNULL(s.Symbol, N'') AS Symbol,
           ISNULL(s.Description, N'') AS SecurityDescription,
           sec.Id AS SectorId,
           ISNULL(sec.Description, N'') AS SectorDescription,
           sec.SortOrder AS SectorSortOrder,
           CAST(SUM(sv.MarketValue * sa.Percentage / 100) AS decimal(18, 2)) AS MarketValue
    FROM SecurityValue sv
    JOIN dbo.Security s ON s.Id = sv.SecurityId
    JOIN dbo.SectorAllocation sa ON sa.SecurityId = sv.SecurityId
    JOIN dbo.Sector sec ON sec.Id = sa.SectorId
    GROUP BY s.Id, s.Symbol, s.Description, sec.Id, sec.Description, sec.SortOrder
    ORDER BY SectorSortOrder, SectorDescription, Symbol;
END
