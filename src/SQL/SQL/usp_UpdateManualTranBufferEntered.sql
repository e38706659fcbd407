-- usp_UpdateManualTranBufferEntered
-- Sets the Entered flag of ManualTranBuffer row @Id.
-- NOCOUNT stays OFF: the caller reads the rows affected (0 = not found).
CREATE OR ALTER PROCEDURE dbo.usp_UpdateManualTranBufferEntered
    @Id      INT,
    @Entered BIT
AS
BEGIN
    UPDATE dbo.ManualTranBuffer
    SET Entered = ISNULL(@Entered, 0)
    WHERE Id = @Id;
END
