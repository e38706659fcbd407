-- GetSectorRebalValues: the portfolio's current value per sector against the targets of a sector model,
-- with Diff = TargetPercent - CurrentPercent and [Transaction] = Diff / 100 x total value (buy +, sell -).
-- A security's value is split over its sectors by SectorAllocation.Percentage; the share without a sector shows
-- as 'Unassigned' (SectorId NULL, TargetPercent 0). Held sectors the model does not target have TargetPercent 0;
-- targeted sectors the portfolio does not hold have CurrentValue 0. No rows when the portfolio holds no positions.
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetSectorRebalValues
    @PortfolioId int,
    @SectorModelId int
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
        -- One row only when the portfolio holds something
        SELECT SUM(CurrentValue) AS TotalValue
        FROM Curr
        HAVING COUNT(*) > 0
    ),
    ModelTarget AS (
        SELECT SectorId, SUM(TargetPercent) AS TargetPercent
        FROM dbo.SectorModelTarget
        WHERE SectorModelId = @SectorModelId
        GROUP BY SectorId
    ),
    Combined AS (
        SELECT COALESCE(c.SectorId, mt.SectorId) AS SectorId,
               ISNULL(c.CurrentValue, 0) AS CurrentValue,
               ISNULL(mt.TargetPercent, 0) AS TargetPercent
        FROM Curr c
        FULL OUTER JOIN ModelTarget mt ON mt.SectorId = c.SectorId
    ),
    Line AS (
        SELECT cb.SectorId,
               CAST(cb.CurrentValue AS decimal(18, 2)) AS CurrentValue,
               CAST(CASE WHEN t.TotalValue = 0 THEN 0
                         ELSE 100 * cb.CurrentValue / t.TotalValue END AS decimal(18, 4)) AS CurrentPercent,
               CAST(cb.TargetPercent AS decimal(18, 4)) AS TargetPercent,
               t.TotalValue
        FROM Combined cb
        CROSS JOIN Total t
    )
    SELECT r.SectorId,
           CASE WHEN r.SectorId IS NULL THEN N'Unassigned' ELSE ISNULL(sec.Description, N'') END AS SectorDescription,
           r.CurrentValue,
           r.CurrentPercent,
           r.TargetPercent,
           r.TargetPercent - r.CurrentPercent AS Diff,
           CAST((r.TargetPercent - r.CurrentPercent) / 100 * r.TotalValue AS decimal(18, 2)) AS [Transaction]
    FROM Line r
    LEFT JOIN dbo.Sector sec ON sec.Id = r.SectorId
    ORDER BY CASE WHEN r.SectorId IS NULL THEN 1 ELSE 0 END,
             sec.SortOrder,
             SectorDescription;
END
