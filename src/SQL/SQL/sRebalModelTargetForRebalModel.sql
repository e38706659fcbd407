-- sRebalModelTargetForRebalModel
-- Returns the RebalModelTarget rows (asset type / sub type target percents) of rebalance model @RebalModelId.
CREATE OR ALTER PROCEDURE dbo.sRebalModelTargetForRebalModel
    @RebalModelId INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        t.Id,
        t.RebalModelId,
        t.AssetTypeId,
        t.AssetSubTypeId,
        t.TargetPercent
    FROM dbo.RebalModelTarget AS t
    WHERE t.RebalModelId = @RebalModelId
    ORDER BY t.AssetTypeId, t.AssetSubTypeId, t.Id;
END
