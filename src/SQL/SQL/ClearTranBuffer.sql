-- ClearTranBuffer
-- Empties the history-import staging table: deletes every TranBuffer row (TranImportController runs it
-- inside the import transaction before insertTranBuffer is called per row).
CREATE OR ALTER PROCEDURE dbo.ClearTranBuffer
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.TranBuffer;
END
