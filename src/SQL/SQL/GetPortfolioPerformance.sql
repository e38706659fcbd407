-- GetPortfolioPerformance: per asset type and sub type of the portfolio, current value, share of the total,
-- cost (Position.Quantity x AverageCost), gain/loss and gain/loss percent of cost.
-- Value and cost of a security are split over its asset sub types as in GetPortfolioAllocation (the share not
-- given to a sub type stays with the asset type, SubTypeDescription NULL; no asset type shows as 'Unassigned').
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1, its cost too, so cash has no gain).
CREATE OR ALTER PROCEDURE dbo.GetPortfolioPerformance
    @PortfolioId int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Tomorrow date = DATEADD(DAY, 1, CAST(GETDATE() AS date));

    WITH Holding AS (
        SELECT p.SecurityId,
               CAST(p.Quantity * px.UnitPrice AS decimal(18, 2)) AS MarketValue,
               CAST(p.Quantity * CASE WHEN p.SecurityId = a.SecurityIdCash THEN 1
                                      ELSE ISNULL(p.AverageCost, 0) END AS decimal(18, 2)) AS Cost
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
    Split AS (
        -- Percent of each sub type slot; an empty slot counts 0
        SELECT h.MarketValue,
               h.Cost,
               s.AssetTypeId,
               s.AssetSubTypeId1,
               s.AssetSubTypeId2,
               s.AssetSubTypeId3,
               CASE WHEN s.AssetSubTypeId1 IS NULL THEN 0 ELSE ISNULL(s.AssetSubType1Percent, 0) END AS Pct1,
               CASE WHEN s.AssetSubTypeId2 IS NULL THEN 0 ELSE ISNULL(s.AssetSubType2Percent, 0) END AS Pct2,
               CASE WHEN s.AssetSubTypeId3 IS NULL THEN 0 ELSE ISNULL(s.AssetSubType3Percent, 0) END AS Pct3
        FROM Holding h
        JOIN dbo.Security s ON s.Id = h.SecurityId
    ),
    Part AS (
        SELECT COALESCE(ast.AssetTypeId, sp.AssetTypeId) AS AssetTypeId,
               v.SubTypeId,
               sp.MarketValue * v.Pct / 100 AS CurrentValue,
               sp.Cost * v.Pct / 100 AS Cost
        FROM Split sp
        CROSS APPLY (VALUES (sp.AssetSubTypeId1, sp.Pct1),
                            (sp.AssetSubTypeId2, sp.Pct2),
                            (sp.AssetSubTypeId3, sp.Pct3),
                            (NULL, 100 - sp.Pct1 - sp.Pct2 - sp.Pct3)) v (SubTypeId, Pct)
        LEFT JOIN dbo.AssetSubType ast ON ast.Id = v.SubTypeId
        WHERE v.Pct > 0
    ),
    Curr AS (
        SELECT AssetTypeId,
               SubTypeId,
               CAST(SUM(CurrentValue) AS decimal(18, 2)) AS CurrentValue,
               CAST(SUM(Cost) AS decimal(18, 2)) AS TotalCost
        FROM Part
        GROUP BY AssetTypeId, SubTypeId
    ),
    Total AS (
        SELECT SUM(CurrentValue) AS TotalValue
        FROM Curr
    )
    SELECT ISNULL(atp.Description, N'Unassigned') AS AssetTypeDescription,
           ast.Description AS SubTypeDescription,
           c.CurrentValue,
           CAST(CASE WHEN t.TotalValue = 0 THEN 0
                     ELSE 100 * c.CurrentValue / t.TotalValue END AS decimal(18, 4)) AS CurrentPercent,
           c.TotalCost,
           c.CurrentValue - c.TotalCost AS GainLoss,
           CAST(CASE WHEN c.TotalCost = 0 THEN 0
                     ELSE 100 * (c.CurrentValue - c.TotalCost) / c.TotalCost END AS decimal(18, 4)) AS GainLossPercent
    FROM Curr c
    CROSS JOIN Total t
    LEFT JOIN dbo.AssetType atp ON atp.Id = c.AssetTypeId
    LEFT JOIN dbo.AssetSubType ast ON ast.Id = c.SubTypeId
    ORDER BY AssetTypeDescription,
             CASE WHEN c.SubTypeId IS NULL THEN 0 ELSE 1 END,
             SubTypeDescription;
END
