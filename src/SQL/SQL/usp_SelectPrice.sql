-- usp_SelectPrice
-- Returns the dbo.Price row with Id @Id (no row when it does not exist).
CREATE OR ALTER PROCEDURE dbo.usp_SelectPrice
    @Id INT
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
    WHERE p.Id = @Id;
END
