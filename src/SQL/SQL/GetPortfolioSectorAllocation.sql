-- GetPortfolioSectorAllocation: current value of the portfolio per sector, with its share of the total.
-- Optional filters (default NULL = all accounts of the portfolio), used by the two variants that call it:
--   @AccountId   only that account of the portfolio (GetPortfolioSectorAllocationForAccount);
--   @TaxCategory only the accounts of one tax category (GetPortfolioSectorAllocationByTaxCategory): 'taxable',
--                'tax-deferred' or 'tax-paid' (any casing), matching Account.Taxable, TaxDeferred or TaxPaid set;
--                any other value gives no rows.
-- The total and the percentages are over the accounts read.
-- A security's value is split over its sectors by SectorAllocation.Percentage; the share without a sector shows
-- as 'Unassigned' (last).
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetPortfolioSectorAllocation
    @PortfolioId int,
    @AccountId int = NULL,
    @TaxCategory nvarchar(20) = NULL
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
          AND (   @TaxCategory IS NULL
               OR (LOWER(@TaxCategory) = N'taxable'      AND a.Taxable = 1)
               OR (LOWER(@TaxCategory) = N'tax-deferred' AND a.TaxDeferred = 1)
               OR (LOWER(@TaxCategory) = N'tax-paid'     AND a.TaxPaid = 1))
          AND p.Quantity <> 0
    ),
    Part AS (
        SELECT sa.SectorId,
               h.MarketValue * sa.Percentage / 100 AS CurrentValue
        FROM Holding h
        JOIN dbo.SectorAllocation sa ON sa.SecurityId = h.SecurityId
        UNION ALL
        -- The share of a security not allocated to a sector
        SELECT NULL,
               h.MarketValue * (100 - ISNULL(al.Allocated, 0)) / 100
        FROM Holding h
        OUTER APPLY (
            SELECT SUM(sa.Percentage) AS Allocated
            FROM dbo.SectorAllocation sa
            WHERE sa.SecurityId = h.SecurityId
        ) al
        WHERE ISNULL(al.Allocated, 0) < 100
    ),
    Curr AS (
        SELECT SectorId, SUM(CurrentValue) AS CurrentValue
        FROM Part
        GROUP BY SectorId
    ),
    Total AS (
        SELECT SUM(CurrentValue) AS TotalValue
        FROM Curr
    )
    SELECT CASE WHEN c.SectorId IS NULL THEN N'Unassigned' ELSE ISNULL(sec.Description, N'') END AS SectorDescription,
           CAST(c.CurrentValue AS decimal(18, 2)) AS CurrentValue,
           CAST(CASE WHEN t.TotalValue = 0 THEN 0
                     ELSE 100 * c.CurrentValue / t.TotalValue END AS decimal(18, 4)) AS CurrentPercent
    FROM Curr c
    CROSS JOIN Total t
    LEFT JOIN dbo.Sector sec ON sec.Id = c.SectorId
    ORDER BY CASE WHEN c.SectorId IS NULL THEN 1 ELSE 0 END,
             sec.SortOrder,
             SectorDescription;
END
