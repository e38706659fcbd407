-- usp_DeleteCallOptionsAnalysis
-- Deletes the CallOptionsAnalysis row with Id @Id.
CREATE OR ALTER PROCEDURE dbo.usp_DeleteCallOptionsAnalysis
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.CallOptionsAnalysis
    WHERE Id = @Id;
END
