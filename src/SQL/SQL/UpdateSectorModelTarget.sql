-- UpdateSectorModelTarget
-- Upserts one SectorModelTarget on (SectorModelId, SectorId): sets TargetPercent of the existing row,
-- or inserts a new row.
CREATE OR ALTER PROCEDURE dbo.UpdateSectorModelTarget
    @SectorModelId INT,
    @SectorId      INT,
    @TargetPercent DECIMAL(9, 4)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    UPDATE t
    SET TargetPercent = @TargetPercent
    FROM dbo.SectorModelTarget AS t WITH (UPDLOCK, HOLDLOCK)
    WHERE t.SectorModelId = @SectorModelId
      AND t.SectorId = @SectorId;

    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO dbo.SectorModelTarget (SectorModelId, SectorId, TargetPercent)
        VALUES (@SectorModelId, @SectorId, @TargetPercent);
    END

    COMMIT TRANSACTION;
END
