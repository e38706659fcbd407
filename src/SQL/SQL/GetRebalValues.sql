-- GetRebalValues: the portfolio's current value per asset type / sub type against the targets of a rebalance model,
-- with Diff = TargetPercent - CurrentPercent and [Transaction] = Diff / 100 x total value (buy +, sell -).
-- Value is split over asset sub types as in GetPortfolioAllocation. A model target with AssetSubTypeId NULL covers
-- its whole asset type: the value of every sub type of that type that has no target of its own. Holdings the model
-- does not target have TargetPercent 0; targets the portfolio does not hold have CurrentValue 0.
-- No rows when the portfolio holds no positions.
-- Value = Position.Quantity x Security.Price, the current quote (the latest Price.ClosePrice up to today
-- when Security.Price is NULL; the account's cash security, Account.SecurityIdCash, at 1).
CREATE OR ALTER PROCEDURE dbo.GetRebalValues
    @PortfolioId int,
    @RebalModelId int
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
    Split AS (
        -- Percent of each sub type slot; an empty slot counts 0
        SELECT h.MarketValue,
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
               sp.MarketValue * v.Pct / 100 AS CurrentValue
        FROM Split sp
        CROSS APPLY (VALUES (sp.AssetSubTypeId1, sp.Pct1),
                            (sp.AssetSubTypeId2, sp.Pct2),
                            (sp.AssetSubTypeId3, sp.Pct3),
                            (NULL, 100 - sp.Pct1 - sp.Pct2 - sp.Pct3)) v (SubTypeId, Pct)
        LEFT JOIN dbo.AssetSubType ast ON ast.Id = v.SubTypeId
        WHERE v.Pct > 0
    ),
    ModelTarget AS (
        SELECT AssetTypeId, AssetSubTypeId AS SubTypeId, SUM(TargetPercent) AS TargetPercent
        FROM dbo.RebalModelTarget
        WHERE RebalModelId = @RebalModelId
        GROUP BY AssetTypeId, AssetSubTypeId
    ),
    Mapped AS (
        -- A sub type without a target of its own goes to its asset type's whole-type target, when the model has one
        SELECT p.AssetTypeId,
               CASE WHEN p.SubTypeId IS NOT NULL
                         AND NOT EXISTS (SELECT 1 FROM ModelTarget mt
                                         WHERE mt.AssetTypeId = p.AssetTypeId AND mt.SubTypeId = p.SubTypeId)
                         AND EXISTS (SELECT 1 FROM ModelTarget mt
                                     WHERE mt.AssetTypeId = p.AssetTypeId AND mt.SubTypeId IS NULL)
                    THEN NULL
                    ELSE p.SubTypeId END AS SubTypeId,
               p.CurrentValue
        FROM Part p
    ),
    Curr AS (
        SELECT AssetTypeId, SubTypeId, SUM(CurrentValue) AS CurrentValue
        FROM Mapped
        GROUP BY AssetTypeId, SubTypeId
    ),
    Total AS (
        -- One row only when the portfolio holds something
        SELECT SUM(CurrentValue) AS TotalValue
        FROM Curr
        HAVING COUNT(*) > 0
    ),
    Combined AS (
        SELECT COALESCE(c.AssetTypeId, mt.AssetTypeId) AS AssetTypeId,
               COALESCE(c.SubTypeId, mt.SubTypeId) AS SubTypeId,
               ISNULL(c.CurrentValue, 0) AS CurrentValue,
               ISNULL(mt.TargetPercent, 0) AS TargetPercent
        FROM Curr c
        FULL OUTER JOIN ModelTarget mt
            ON mt.AssetTypeId = c.AssetTypeId
           AND (mt.SubTypeId = c.SubTypeId OR (mt.SubTypeId IS NULL AND c.SubTypeId IS NULL))
    ),
    Line AS (
        SELECT cb.AssetTypeId,
               cb.SubTypeId,
               CAST(cb.CurrentValue AS decimal(18, 2)) AS CurrentValue,
               CAST(CASE WHEN t.TotalValue = 0 THEN 0
                         ELSE 100 * cb.CurrentValue / t.TotalValue END AS decimal(18, 4)) AS CurrentPercent,
               CAST(cb.TargetPercent AS decimal(18, 4)) AS TargetPercent,
               t.TotalValue
        FROM Combined cb
        CROSS JOIN Total t
    )
    SELECT r.AssetTypeId,
           ISNULL(atp.Description, N'Unassigned') AS AssetTypeDescription,
           r.SubTypeId,
           ast.Description AS SubTypeDescription,
           r.CurrentValue,
           r.CurrentPercent,
           r.TargetPercent,
           r.TargetPercent - r.CurrentPercent AS Diff,
           CAST((r.TargetPercent - r.CurrentPercent) / 100 * r.TotalValue AS decimal(18, 2)) AS [Transaction]
    FROM Line r
    LEFT JOIN dbo.AssetType atp ON atp.Id = r.AssetTypeId
    LEFT JOIN dbo.AssetSubType ast ON ast.Id = r.SubTypeId
    ORDER BY AssetTypeDescription,
             CASE WHEN r.SubTypeId IS NULL THEN 0 ELSE 1 END,
             SubTypeDescription;
END
