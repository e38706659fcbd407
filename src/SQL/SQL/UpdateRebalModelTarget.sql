-- UpdateRebalModelTarget
-- Upserts one RebalModelTarget on (RebalModelId, AssetTypeId, AssetSubTypeId): sets TargetPercent of the
-- existing row, or inserts a new row. A NULL @AssetSubTypeId means the whole asset type and matches the
-- row whose AssetSubTypeId is NULL.
CREATE OR ALTER PROCEDURE dbo.UpdateRebalModelTarget
    @RebalModelId   INT,
    @AssetTypeId    INT,
    @AssetSubTypeId INT = NULL,
    @TargetPercent  DECIMAL(9, 4)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    UPDATE t
    SET TargetPercent = @TargetPercent
    FROM dbo.RebalModelTarget AS t WITH (UPDLOCK, HOLDLOCK)
    WHERE t.RebalModelId = @RebalModelId
      AND t.AssetTypeId = @AssetTypeId
      AND (t.AssetSubTypeId = @AssetSubTypeId
           OR (t.AssetSubTypeId IS NULL AND @AssetSubTypeId IS NULL));

    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO dbo.RebalModelTarget (RebalModelId, AssetTypeId, AssetSubTypeId, TargetPercent)
        VALUES (@RebalModelId, @AssetTypeId, @AssetSubTypeId, @TargetPercent);
    END

    COMMIT TRANSACTION;
END
