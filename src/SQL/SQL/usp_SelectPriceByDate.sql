-- usp_SelectPriceByDate
-- Returns the dbo.Price rows dated on the day of @AsOfDate (time of day ignored), by Symbol.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPriceByDate
    @AsOfDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayStart DATETIME2 = CAST(CAST(@AsOfDate AS DATE) AS DATETIME2);
    DECLARE @DayEnd   DATETIME2 = DATEADD(DAY, 1, @DayStart);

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
    WHERE p.AsOfDate >= @DayStart
      AND p.AsOfDate < @DayEnd
    ORDER BY p.Symbol, p.Id;
END
