-- usp_InsertPrice
-- Inserts one dbo.Price row (AsOfDate stored as the date, CreatedDate = UpdatedDate = now);
-- @Id returns the new Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPrice
    @SecurityId INT,
    @Symbol     NVARCHAR(30),
    @AsOfDate   DATETIME,
    @ClosePrice DECIMAL(18, 5),
    @Volume     BIGINT = NULL,
    @OpenPrice  DECIMAL(18, 5) = NULL,
    @HighPrice  DECIMAL(18, 5) = NULL,
    @LowPrice   DECIMAL(18, 5) = NULL,
    @DataSource NVARCHAR(50),
    @Id         INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Now DATETIME2 = SYSDATETIME();

    INSERT INTO dbo.Price
        (SecurityId, Symbol, AsOfDate, ClosePrice, Volume, OpenPrice, HighPrice, LowPrice, DataSource, CreatedDate, UpdatedDate)
    VALUES
        (@SecurityId, @Symbol, CAST(CAST(@AsOfDate AS DATE) AS DATETIME2), @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Now, @Now);

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
