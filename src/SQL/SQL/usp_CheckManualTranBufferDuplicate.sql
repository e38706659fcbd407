-- usp_CheckManualTranBufferDuplicate
-- Returns the number of ManualTranBuffer rows carrying @FileHash (int, never NULL; > 0 = duplicate).
CREATE OR ALTER PROCEDURE dbo.usp_CheckManualTranBufferDuplicate
    @FileHash NVARCHAR(64)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*) AS DuplicateCount
    FROM dbo.ManualTranBuffer
    WHERE FileHash = @FileHash;
END
