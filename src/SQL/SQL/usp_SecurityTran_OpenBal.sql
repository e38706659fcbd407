-- usp_SecurityTran_OpenBal
-- Returns the opening balance of account @AccountId on @StartDate as one decimal value: the value of what the
-- account holds from its security transactions dated before that day, i.e. the TotalBalance of
-- usp_SecurityTran_OpenBalV2 for the same date:
--   net quantity per security = quantities signed by TranType.AddOrSubtract ('subtract' negative, anything else
--   positive), option rows (SecurityTran.IsOption or TranType.isOption) left out as in
--   usp_GetSecurityAccountDetailedBalance; the account's cash security (Account.SecurityIdCash) counts at its
--   quantity, every other security at quantity x latest Price.ClosePrice before that day (0 when no price);
--   each holding's value is rounded to cents before summing. One row, 0 when there is nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_OpenBal
    @AccountId INT,
    @StartDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Cutoff DATETIME2 = CAST(@StartDate AS DATE);
    DECLARE @CashSecurityId INT = (SELECT SecurityIdCash FROM dbo.Account WHERE Id = @AccountId);

    WITH Holding AS (
        SELECT
            st.SecurityId,
            SUM(CASE WHEN tt.AddOrSubtract = N'subtract'
                     THEN -st.Quantity ELSE st.Quantity END) AS Quantity
        FROM dbo.SecurityTran AS st
        LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
        WHERE st.AccountId = @AccountId
          AND st.TranDate < @Cutoff
          -- Option rows carry the underlying's SecurityId and a quantity of contracts, not shares
          -- (left out as in usp_GetSecurityAccountDetailedBalance)
          AND st.IsOption = 0
          AND ISNULL(tt.isOption, 0) = 0
        GROUP BY st.SecurityId
    )
    SELECT
        CAST(ISNULL(SUM(CAST(CASE WHEN h.SecurityId = @CashSecurityId THEN h.Quantity
                                  ELSE h.Quantity * ISNULL(p.ClosePrice, 0) END AS DECIMAL(18,2))), 0) AS DECIMAL(18,2)) AS OpeningBalance
    FROM Holding AS h
    OUTER APPLY (
        SELECT TOP (1) pr.ClosePrice
        FROM dbo.Price AS pr
        WHERE pr.SecurityId = h.SecurityId
          AND pr.AsOfDate < @Cutoff
        ORDER BY pr.AsOfDate DESC, pr.Id DESC
    ) AS p;
END
