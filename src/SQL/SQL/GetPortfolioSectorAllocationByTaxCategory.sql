-- GetPortfolioSectorAllocationByTaxCategory: current value per sector of the portfolio's accounts of one tax
-- category, with its share of their total. @TaxCategory is 'taxable', 'tax-deferred' or 'tax-paid' (any casing),
-- matching accounts with Account.Taxable, TaxDeferred or TaxPaid set; any other value (NULL included) gives no rows.
-- Same computation, columns and order as GetPortfolioSectorAllocation (see its header), which it calls narrowed to
-- @TaxCategory.
CREATE OR ALTER PROCEDURE dbo.GetPortfolioSectorAllocationByTaxCategory
    @PortfolioId int,
    @TaxCategory nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON;

    -- NULL would mean "every account" to GetPortfolioSectorAllocation; here it matches no account, as it always did
    SET @TaxCategory = ISNULL(@TaxCategory, N'');

    EXEC dbo.GetPortfolioSectorAllocation
        @PortfolioId = @PortfolioId,
        @TaxCategory = @TaxCategory;
END
