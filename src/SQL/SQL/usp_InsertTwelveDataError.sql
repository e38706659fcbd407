-- usp_InsertTwelveDataError
-- Records a failed TwelveData month-end price fetch for (@SecurityId, date of @AsOfDate) in dbo.TwelveDataError,
-- with CreatedDate = now; @Id returns the new Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertTwelveDataError
    @SecurityId   INT,
    @AsOfDate     DATETIME,
    @ErrorMessage NVARCHAR(500),
    @Id           INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.TwelveDataError
        (SecurityId, AsOfDate, ErrorMessage, CreatedDate)
    VALUES
        (@SecurityId, CAST(@AsOfDate AS DATE), @ErrorMessage, SYSDATETIME());

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
