-- usp_DeleteSecurityTran
-- Deletes SecurityTran row @Id.
CREATE OR ALTER PROCEDURE dbo.usp_DeleteSecurityTran
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.SecurityTran
    WHERE Id = @Id;
END
