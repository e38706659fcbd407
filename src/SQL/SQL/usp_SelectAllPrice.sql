-- usp_SelectAllPrice
-- Returns every dbo.Price row, by Symbol and AsOfDate.
CREATE OR ALTER PROCEDURE dbo.usp_SelectAllPrice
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
    ORDER BY p.Symbol, p.AsOfDate, p.Id;
END
