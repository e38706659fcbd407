-- usp_SelectSecurityTransForSwapUtility
-- Returns the security transactions of account @AccountId (only security @SecurityId when it is not NULL)
-- with security symbol/description and transaction-type mnemonic/description, newest first.
-- ImportEntry = SecurityTran.ImportEntry (RunFirst/SecurityTran.sql; 1 = posted by the import), NULL read as 0.
CREATE OR ALTER PROCEDURE dbo.usp_SelectSecurityTransForSwapUtility
    @AccountId  INT,
    @SecurityId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        st.Id,
        st.AccountId,
        st.SecurityId,
        s.Symbol         AS SecuritySymbol,
        s.[Description]  AS SecurityDescription,
        st.TranTypeId,
        tt.Mnemonic      AS TranTypeMnemonic,
        tt.[Description] AS TranTypeDescription,
        st.TranDate,
        st.Quantity,
        st.Price,
        st.Fees,
        st.MarketValue,
        st.[Description],
        st.IsOption      AS isOption,
        st.SecurityTicker,
        st.StrikePrice,
        st.ExpiryDate,
        st.SecurityPrice,
        CAST(ISNULL(st.ImportEntry, 0) AS BIT) AS ImportEntry
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.Security AS s  ON s.Id  = st.SecurityId
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId)
    ORDER BY st.TranDate DESC, st.Id DESC;
END
