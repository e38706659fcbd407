-- AuthDbContext's AuthUserInfo maps DBConnection; the main model's UserInfo, from which EnsureCreated builds the table, does not.
IF COL_LENGTH('dbo.UserInfo', 'DBConnection') IS NULL
    ALTER TABLE dbo.UserInfo ADD DBConnection NVARCHAR(500) NULL;

-- The SimpleFIN access token that the one-time setup token was exchanged for
IF COL_LENGTH('dbo.UserInfo', 'SimplefinAccessToken') IS NULL
    ALTER TABLE dbo.UserInfo ADD SimplefinAccessToken NVARCHAR(500) NULL;
