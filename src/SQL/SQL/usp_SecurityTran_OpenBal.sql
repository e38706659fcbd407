-- usp_SecurityTran_OpenBal
-- Returns the opening balance of account @AccountId on @StartDate: the sum of the quantities of its
-- security transactions dated before that day, signed by TranType.AddOrSubtract ('subtract' negative,
-- anything else positive). One row, one decimal column, 0 when there is nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_OpenBal
    @AccountId INT,
    @StartDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        ISNULL(SUM(CASE WHEN tt.AddOrSubtract = N'subtract'
                        THEN -st.Quantity ELSE st.Quantity END), 0) AS OpeningBalance
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND st.TranDate < CAST(@StartDate AS DATE);
END
