-- usp_UpdatePrice
-- Updates every value column of the dbo.Price row with Id @Id and sets its UpdatedDate to now
-- (CreatedDate kept). AsOfDate is stored as the date (time of day dropped).
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePrice
    @Id         INT,
    @SecurityId INT,
    @Symbol     NVARCHAR(30),
    @AsOfDate   DATETIME,
    @ClosePrice DECIMAL(18, 5),
    @Volume     BIGINT = NULL,
    @OpenPrice  DECIMAL(18, 5) = NULL,
    @HighPrice  DECIMAL(18, 5) = NULL,
    @LowPrice   DECIMAL(18, 5) = NULL,
    @DataSource NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.Price
    SET SecurityId  = @SecurityId,
        Symbol      = @Symbol,
        AsOfDate    = CAST(CAST(@AsOfDate AS DATE) AS DATETIME2),
        ClosePrice  = @ClosePrice,
        Volume      = @Volume,
        OpenPrice   = @OpenPrice,
        HighPrice   = @HighPrice,
        LowPrice    = @LowPrice,
        DataSource  = @DataSource,
        UpdatedDate = SYSDATETIME()
    WHERE Id = @Id;
END
