-- usp_SecurityTran_OpenBalV2
-- Returns the opening balance of account @AccountId as one row:
--   SecurityMV   = for each security other than the account's cash security (Account.SecurityIdCash):
--                  net quantity x latest Price.ClosePrice up to that date (0 when no price),
--   CashBalance  = net quantity of the account's cash security,
--   TotalBalance = SecurityMV + CashBalance.
-- Net quantity = quantities of the account's transactions dated before @StartDate, signed by
-- TranType.AddOrSubtract ('subtract' negative, anything else positive); option rows (SecurityTran.IsOption or
-- TranType.isOption) are left out and each holding's value is rounded to cents before summing, as in
-- usp_GetSecurityAccountDetailedBalance. All three decimal, 0 when nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_OpenBalV2
    @AccountId INT,
    @StartDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Cutoff DATETIME2 = CAST(@StartDate AS DATE);
    DECLARE @CashSecurityId INT = (SELECT SecurityIdCash FROM dbo.Account WHERE Id = @AccountId);
    DECLARE @SecurityMV DECIMAL(18,2);
    DECLARE @CashBalance DECIMAL(18,2);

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
        @SecurityMV  = ISNULL(SUM(CASE WHEN h.SecurityId = @CashSecurityId THEN 0
                                       ELSE CAST(h.Quantity * ISNULL(p.ClosePrice, 0) AS DECIMAL(18,2)) END), 0),
        @CashBalance = ISNULL(SUM(CASE WHEN h.SecurityId = @CashSecurityId THEN CAST(h.Quantity AS DECIMAL(18,2))
                                       ELSE 0 END), 0)
    FROM Holding AS h
    OUTER APPLY (
        SELECT TOP (1) pr.ClosePrice
        FROM dbo.Price AS pr
        WHERE pr.SecurityId = h.SecurityId
          AND pr.AsOfDate < @Cutoff
        ORDER BY pr.AsOfDate DESC, pr.Id DESC
    ) AS p;

    SELECT
        CAST(ISNULL(@SecurityMV, 0) AS DECIMAL(18,2))                          AS SecurityMV,
        CAST(ISNULL(@CashBalance, 0) AS DECIMAL(18,2))                         AS CashBalance,
        CAST(ISNULL(@SecurityMV, 0) + ISNULL(@CashBalance, 0) AS DECIMAL(18,2)) AS TotalBalance;
END
