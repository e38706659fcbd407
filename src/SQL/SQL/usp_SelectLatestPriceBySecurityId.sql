-- usp_SelectLatestPriceBySecurityId
-- Returns the dbo.Price row of security @SecurityId with the latest AsOfDate (no row when it has none);
-- ClosePrice is returned as PriceValue.
CREATE OR ALTER PROCEDURE dbo.usp_SelectLatestPriceBySecurityId
    @SecurityId INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (1)
        p.Id,
        p.SecurityId,
        ISNULL(p.Symbol, N'') AS Symbol,
        p.AsOfDate,
        p.ClosePrice AS PriceValue,
        p.CreatedDate,
        p.UpdatedDate
    FROM dbo.Price AS p
    WHERE p.SecurityId = @SecurityId
    ORDER BY p.AsOfDate DESC, p.Id DESC;
END
