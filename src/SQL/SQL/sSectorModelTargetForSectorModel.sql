-- sSectorModelTargetForSectorModel
-- Returns the SectorModelTarget rows (sector target percents) of sector model @SectorModelId.
CREATE OR ALTER PROCEDURE dbo.sSectorModelTargetForSectorModel
    @SectorModelId INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        t.Id,
        t.SectorModelId,
        t.SectorId,
        t.TargetPercent
    FROM dbo.SectorModelTarget AS t
    WHERE t.SectorModelId = @SectorModelId
    ORDER BY t.SectorId, t.Id;
END
