-- usp_SelectSecuritiesForPriceDownload
-- Returns the securities that prices can be downloaded for: those with a non-blank Symbol.
CREATE OR ALTER PROCEDURE dbo.usp_SelectSecuritiesForPriceDownload
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        s.Id AS SecurityId,
        s.Symbol,
        s.Description
    FROM dbo.Security AS s
    WHERE s.Symbol IS NOT NULL
      AND LTRIM(RTRIM(s.Symbol)) <> N''
    ORDER BY s.Symbol, s.Id;
END
