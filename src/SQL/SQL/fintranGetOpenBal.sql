-- fintranGetOpenBal: balance of account @AccountId at the start of @StartDate (before that day):
-- Account.OpeningBalance plus its FinTran rows dated before that day.
-- FinTran sign: expense (FinTranTypeId 2) subtracts; income (1), transfer (3, written as a positive amount
-- on the receiving account by the pay code), dividend (4) and untyped grid rows add the amount as stored.
-- Returns one decimal(18,2) value (0 for an unknown account).
CREATE OR ALTER PROCEDURE dbo.fintranGetOpenBal
    @AccountId int,
    @StartDate datetime
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Start date = CAST(@StartDate AS date);
    DECLARE @Opening decimal(18,2) =
        ISNULL((SELECT a.OpeningBalance FROM dbo.Account a WHERE a.Id = @AccountId), 0);
    DECLARE @Journal decimal(18,2) =
        ISNULL((SELECT SUM(CASE WHEN ft.FinTranTypeId = 2 THEN -ft.Amount ELSE ft.Amount END)
                FROM dbo.FinTran ft
                WHERE ft.AccountId = @AccountId
                  AND ft.TranDate < @Start), 0);

    SELECT CAST(@Opening + @Journal AS decimal(18,2)) AS Balance;
END
