-- usp_DeletePrice
-- Deletes the dbo.Price row with Id @Id.
CREATE OR ALTER PROCEDURE dbo.usp_DeletePrice
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.Price
    WHERE Id = @Id;
END
