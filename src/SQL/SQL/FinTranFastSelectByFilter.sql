-- FinTranFastSelectByFilter: the fast-entry grid rows of one portfolio, account, month and year,
-- with the FinCatg and Account descriptions, by category description.
CREATE OR ALTER PROCEDURE dbo.FinTranFastSelectByFilter
    @PortfolioId int,
    @AccountId   int,
    @EntryMonth  int,
    @EntryYear   int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT f.Id,
           f.PortfolioId,
           f.AccountId,
           f.FinCatgId,
           f.EntryMonth,
           f.EntryYear,
           f.Data01,
           f.Data02,
           f.Data03,
           f.Data04,
           f.Data05,
           f.Data06,
           f.Data07,
           f.Data08,
           f.Data09,
           f.Data10,
           f.CreatedAt,
           f.UpdatedAt,
           fc.Description AS FinCatgDescription,
           a.Description  AS AccountDescription
    FROM dbo.FinTranFast f
    LEFT JOIN dbo.FinCatg fc ON fc.Id = f.FinCatgId
    LEFT JOIN dbo.Account a ON a.Id = f.AccountId
    WHERE f.PortfolioId = @PortfolioId
      AND f.AccountId   = @AccountId
      AND f.EntryMonth  = @EntryMonth
      AND f.EntryYear   = @EntryYear
    ORDER BY fc.Description, f.Id;
END
