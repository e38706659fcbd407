-- usp_SwapPriceQuantityForSecurityTran
-- Exchanges Price and Quantity of SecurityTran row @Id; when @RecalculateMarketValue = 1 the
-- MarketValue is set to Quantity x Price (rounded to cents). Then returns the row (no row = not found).
CREATE OR ALTER PROCEDURE dbo.usp_SwapPriceQuantityForSecurityTran
    @Id                     INT,
    @RecalculateMarketValue BIT = 1
AS
BEGIN
    SET NOCOUNT ON;

    -- The right-hand sides read the values from before the update, so this swaps the two columns.
    UPDATE dbo.SecurityTran
    SET Quantity    = Price,
        Price       = Quantity,
        MarketValue = CASE WHEN @RecalculateMarketValue = 1
                           THEN ROUND(Quantity * Price, 2)
                           ELSE MarketValue END
    WHERE Id = @Id;

    SELECT
        st.Id,
        st.AccountId,
        st.SecurityId,
        st.TranTypeId,
        st.TranDate,
        st.Quantity,
        st.Price,
        st.Fees,
        st.MarketValue,
        st.[Description]
    FROM dbo.SecurityTran AS st
    WHERE st.Id = @Id;
END
