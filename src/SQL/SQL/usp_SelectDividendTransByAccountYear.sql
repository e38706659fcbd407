-- usp_SelectDividendTransByAccountYear
-- Returns the monthly dividend rows (DividendTran) of one account and year, with the security's
-- symbol and description, ordered by symbol.
CREATE OR ALTER PROCEDURE dbo.usp_SelectDividendTransByAccountYear
    @AccountId INT,
    @Year      INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        d.Id,
        d.PortfolioId,
        d.AccountId,
        d.SecurityId,
        s.Symbol,
        s.Description AS SecurityName,
        d.[Year],
        d.Month01,
        d.Month02,
        d.Month03,
        d.Month04,
        d.Month05,
        d.Month06,
        d.Month07,
        d.Month08,
        d.Month09,
        d.Month10,
        d.Month11,
        d.Month12,
        d.CreatedAt,
        d.UpdatedAt
    FROM dbo.DividendTran AS d
    LEFT JOIN dbo.Security AS s ON s.Id = d.SecurityId
    WHERE d.AccountId = @AccountId
      AND d.[Year] = @Year
    ORDER BY s.Symbol, d.Id;
END
