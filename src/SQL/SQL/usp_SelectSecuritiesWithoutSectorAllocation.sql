-- usp_SelectSecuritiesWithoutSectorAllocation
-- Returns the securities (Id, Symbol, Description) that have no dbo.SectorAllocation row.
CREATE OR ALTER PROCEDURE dbo.usp_SelectSecuritiesWithoutSectorAllocation
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        s.Id,
        s.Symbol,
        s.Description
    FROM dbo.Security AS s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.SectorAllocation AS sa WHERE sa.SecurityId = s.Id)
    ORDER BY s.Symbol, s.Id;
END
