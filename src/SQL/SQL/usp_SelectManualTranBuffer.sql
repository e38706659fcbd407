-- usp_SelectManualTranBuffer
-- Returns the ManualTranBuffer row @Id (no row when it does not exist), columns with spaces aliased
-- to the model's property names, as usp_SelectManualTranBufferAll gives them.
CREATE OR ALTER PROCEDURE dbo.usp_SelectManualTranBuffer
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    -- A NULL @Id matches no row (NULL means every row to usp_SelectManualTranBufferAll)
    IF @Id IS NOT NULL
        EXEC dbo.usp_SelectManualTranBufferAll @Id = @Id;
END
