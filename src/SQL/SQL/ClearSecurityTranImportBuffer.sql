-- ClearSecurityTranImportBuffer
-- Empties the brokerage activity staging table: deletes every SecurityTranImportBuffer row.
CREATE OR ALTER PROCEDURE dbo.ClearSecurityTranImportBuffer
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.SecurityTranImportBuffer;
END
