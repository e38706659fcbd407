-- RegisterUser: adds a user with the hash and salt the caller computed; a taken Description is refused.
CREATE OR ALTER PROCEDURE dbo.RegisterUser
    @Description    nvarchar(30),
    @PasswordHash   varbinary(max),
    @PasswordSalt   varbinary(max),
    @PassPhrase     nvarchar(80),
    @eMail          nvarchar(40),
    @SimplefinToken nvarchar(500) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.UserInfo WHERE Description = @Description)
        THROW 50001, N'User already exists', 1;

    INSERT INTO dbo.UserInfo (Description, PasswordHash, PasswordSalt, PassPhrase, eMail, SimplefinToken, LastUsed, Active)
    VALUES (@Description, @PasswordHash, @PasswordSalt, @PassPhrase, @eMail, @SimplefinToken, SYSDATETIME(), 1);
END
