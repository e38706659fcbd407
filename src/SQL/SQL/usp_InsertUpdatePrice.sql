-- usp_InsertUpdatePrice
-- Upserts the dbo.Price row of (@SecurityId, day of @AsOfDate): updates every value column and UpdatedDate
-- of the existing row, or inserts a new one with CreatedDate = UpdatedDate = now. AsOfDate is stored as
-- the date (time of day dropped). @Id returns the Id of the updated or inserted row.
CREATE OR ALTER PROCEDURE dbo.usp_InsertUpdatePrice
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
    SET XACT_ABORT ON;

    DECLARE @Date DATETIME2 = CAST(CAST(@AsOfDate AS DATE) AS DATETIME2);
    DECLARE @Now  DATETIME2 = SYSDATETIME();

    BEGIN TRANSACTION;

    SET @Id = NULL;

    SELECT TOP (1) @Id = p.Id
    FROM dbo.Price AS p WITH (UPDLOCK, HOLDLOCK)
    WHERE p.SecurityId = @SecurityId
      AND p.AsOfDate >= @Date
      AND p.AsOfDate < DATEADD(DAY, 1, @Date)
    ORDER BY p.Id;

    IF @Id IS NOT NULL
    BEGIN
        UPDATE dbo.Price
        SET Symbol      = @Symbol,
            AsOfDate    = @Date,
            ClosePrice  = @ClosePrice,
            Volume      = @Volume,
            OpenPrice   = @OpenPrice,
            HighPrice   = @HighPrice,
            LowPrice    = @LowPrice,
            DataSource  = @DataSource,
            UpdatedDate = @Now
        WHERE Id = @Id;
    END
    ELSE
    BEGIN
        INSERT INTO dbo.Price
            (SecurityId, Symbol, AsOfDate, ClosePrice, Volume, OpenPrice, HighPrice, LowPrice, DataSource, CreatedDate, UpdatedDate)
        VALUES
            (@SecurityId, @Symbol, @Date, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Now, @Now);

        SET @Id = CAST(SCOPE_IDENTITY() AS INT);
    END

    COMMIT TRANSACTION;
END
