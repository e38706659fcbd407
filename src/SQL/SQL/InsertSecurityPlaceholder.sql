-- InsertSecurityPlaceholder
-- Adds a dbo.Security row holding only @Symbol and @Description (other columns default/NULL).
-- If a security with that Symbol already exists, nothing is written. @Id returns the security's Id.
CREATE OR ALTER PROCEDURE dbo.InsertSecurityPlaceholder
    @Symbol      NVARCHAR(60),
    @Description NVARCHAR(100),
    @Id          INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    SET @Id = NULL;

    SELECT TOP (1) @Id = Id
    FROM dbo.Security WITH (UPDLOCK, HOLDLOCK)
    WHERE Symbol = @Symbol
    ORDER BY Id;

    IF @Id IS NULL
    BEGIN
        INSERT INTO dbo.Security
            (Symbol, Description, IsCashEquivalent)
        VALUES
            (@Symbol, @Description, 0);

        SET @Id = CAST(SCOPE_IDENTITY() AS INT);
    END

    COMMIT TRANSACTION;
END
