-- TwelveDataError: month-end price fetches that TwelveData could not serve (model src/Core/Models/TwelveDataError.cs).
-- Written by usp_InsertTwelveDataError; read by usp_SelectMissingMonthEndPricesExcludingErrors.
IF OBJECT_ID(N'dbo.TwelveDataError', N'U') IS NULL
    CREATE TABLE dbo.TwelveDataError
    (
        Id           INT IDENTITY(1, 1) NOT NULL,
        SecurityId   INT                NOT NULL,
        AsOfDate     DATE               NOT NULL,
        ErrorMessage NVARCHAR(500)      NULL,
        CreatedDate  DATETIME2          NOT NULL,
        CONSTRAINT PK_TwelveDataError PRIMARY KEY (Id)
    );
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TwelveDataError_SecurityId_AsOfDate' AND object_id = OBJECT_ID(N'dbo.TwelveDataError'))
    CREATE INDEX IX_TwelveDataError_SecurityId_AsOfDate ON dbo.TwelveDataError (SecurityId, AsOfDate);
