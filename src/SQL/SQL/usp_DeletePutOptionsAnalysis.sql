-- usp_DeletePutOptionsAnalysis
-- Deletes the PutOptionsAnalysis row with Id @Id.
CREATE OR ALTER PROCEDURE dbo.usp_DeletePutOptionsAnalysis
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.PutOptionsAnalysis
    WHERE Id = @Id;
END
