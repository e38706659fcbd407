-- usp_SelectPriceByDateRange
-- Returns the dbo.Price rows dated from the day of @StartDate through the day of @EndDate
-- (both inclusive, time of day ignored), by Symbol and AsOfDate.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPriceByDateRange
    @StartDate DATETIME,
    @EndDate   DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @RangeStart DATETIME2 = CAST(CAST(@StartDate AS DATE) AS DATETIME2);
    DECLARE @RangeEnd   DATETIME2 = DATEADD(DAY, 1, CAST(CAST(@EndDate AS DATE) AS DATETIME2));

    SELECT
        p.Id,
        p.SecurityId,
        ISNULL(p.Symbol, N'') AS Symbol,
        p.AsOfDate,
        p.ClosePrice,
        p.Volume,
        p.OpenPrice,
        p.HighPrice,
        p.LowPrice,
        ISNULL(p.DataSource, N'') AS DataSource,
        p.CreatedDate,
        p.UpdatedDate
    FROM dbo.Price AS p
    WHERE p.AsOfDate >= @RangeStart
      AND p.AsOfDate < @RangeEnd
    ORDER BY p.Symbol, p.AsOfDate, p.Id;
END
