-- usp_SecurityTran_ByAccountAndDate
-- Returns the security transactions of account @AccountId dated from @StartDate through @EndDate
-- (whole days), with the account, security and transaction-type descriptions, newest first.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_ByAccountAndDate
    @AccountId INT,
    @StartDate DATETIME,
    @EndDate   DATETIME
AS
BEGIN
    SET NOCOUNT ON;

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
        st.[Description],
        st.IsOption,
        st.SecurityTicker,
        st.StrikePrice,
        st.ExpiryDate,
        st.SecurityPrice,
        a.[Description]  AS AccountDescription,
        s.[Description]  AS SecurityDescription,
        tt.[Description] AS TranTypeDescription,
        tt.AddOrSubtract
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.Account  AS a  ON a.Id  = st.AccountId
    LEFT JOIN dbo.Security AS s  ON s.Id  = st.SecurityId
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND st.TranDate >= CAST(@StartDate AS DATE)
      AND st.TranDate <  DATEADD(DAY, 1, CAST(@EndDate AS DATE))
    ORDER BY st.TranDate DESC, st.Id DESC;
END
