-- usp_SecurityTran_CloseBal
-- Returns the closing balance of account @AccountId on @EndDate: the sum of the quantities of its
-- security transactions dated on or before that day, signed by TranType.AddOrSubtract ('subtract'
-- negative, anything else positive). One row, one decimal column, 0 when there is nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_CloseBal
    @AccountId INT,
    @EndDate   DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        ISNULL(SUM(CASE WHEN tt.AddOrSubtract = N'subtract'
                        THEN -st.Quantity ELSE st.Quantity END), 0) AS ClosingBalance
    FROM dbo.SecurityTran AS st
    LEFT JOIN dbo.TranType AS tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND st.TranDate < DATEADD(DAY, 1, CAST(@EndDate AS DATE));
END
