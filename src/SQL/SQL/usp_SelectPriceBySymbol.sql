-- usp_SelectPriceBySymbol
-- Returns the dbo.Price rows of symbol @Symbol, by AsOfDate.
CREATE OR ALTER PROCEDURE dbo.usp_SelectPriceBySymbol
    @Symbol NVARCHAR(100)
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
    WHERE p.Symbol = @Symbol
    ORDER BY p.AsOfDate, p.Id;
END
