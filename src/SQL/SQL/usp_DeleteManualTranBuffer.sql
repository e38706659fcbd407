-- usp_DeleteManualTranBuffer
-- Deletes ManualTranBuffer row @Id.
-- NOCOUNT stays OFF: the caller reads the rows affected (0 = not found).
CREATE OR ALTER PROCEDURE dbo.usp_DeleteManualTranBuffer
    @Id INT
AS
BEGIN
    DELETE FROM dbo.ManualTranBuffer
    WHERE Id = @Id;
END
