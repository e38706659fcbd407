-- FinTranFastDelete: deletes fast-entry grid row @Id. NOCOUNT stays OFF: the caller reads the rows
-- affected (1 = deleted, 0 = no such row -> 404). FinTran rows already converted from it are kept.
CREATE OR ALTER PROCEDURE dbo.FinTranFastDelete
    @Id int
AS
BEGIN
    DELETE FROM dbo.FinTranFast WHERE Id = @Id;
END
