-- usp_SelectPriceBySecurityIdAndDateRange
-- Returns the dbo.Price rows of security @SecurityId whose AsOfDate (date part) lies in
-- @StartDate..@EndDate, both inclusive; a NULL bound leaves that side open. Ordered by AsOfDate.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPriceBySecurityIdAndDateRange
    @SecurityId INT,
    @StartDate  DATE = NULL,
    @EndDate    DATE = NULL
AS
BEGIN
    SET NOCOUNT ON;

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
    WHERE p.SecurityId = @SecurityId
      AND (@StartDate IS NULL OR CAST(p.AsOfDate AS DATE) >= @StartDate)
      AND (@EndDate IS NULL OR CAST(p.AsOfDate AS DATE) <= @EndDate)
    ORDER BY p.AsOfDate, p.Id;
END
