-- usp_SelectSecurityTransForSwapUtility
-- Returns the security transactions of account @AccountId (only security @SecurityId when it is not NULL)
-- with security symbol/description and transaction-type mnemonic/description, newest first.
-- ImportEntry = 1 when a SecurityTranImportBuffer row points at the transaction (securityTranId).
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
        CAST(CASE WHEN EXISTS (SELECT 1
                               FROM dbo.SecurityTranImportBuffer AS b
                               WHERE b.securityTranId = st.Id)
                  THEN 1 ELSE 0 END AS BIT) AS ImportEntry
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.Security AS s  ON s.Id  = st.SecurityId
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId)
    ORDER BY st.TranDate DESC, st.Id DESC;
END
