-- CheckUser: the stored hash and salt of an active user, for the caller to check the password.
-- An unknown or inactive user gives @isAuth 0 and @userInfoId 0.
CREATE OR ALTER PROCEDURE dbo.CheckUser
    @Description  nvarchar(60),
    @isAuth       bit OUTPUT,
    @userInfoId   int OUTPUT,
    @passwordHash varbinary(max) OUTPUT,
    @passwordSalt varbinary(max) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT @isAuth = 0, @userInfoId = 0, @passwordHash = NULL, @passwordSalt = NULL;

    SELECT TOP (1)
        @isAuth = 1,
        @userInfoId = Id,
        @passwordHash = PasswordHash,
        @passwordSalt = PasswordSalt
    FROM dbo.UserInfo
    WHERE Description = @Description
      AND Active = 1;

    IF @isAuth = 1
        UPDATE dbo.UserInfo SET LastUsed = SYSDATETIME() WHERE Id = @userInfoId;
END
