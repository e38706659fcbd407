-- fintranGetCloseBal: balance of account @AccountId at the end of @EndDate (that whole day included):
-- Account.OpeningBalance plus its FinTran rows dated up to and including that day.
-- FinTran sign as in fintranGetOpenBal: expense (FinTranTypeId 2) subtracts, every other type adds.
-- Returns one decimal(18,2) value (0 for an unknown account).
CREATE OR ALTER PROCEDURE dbo.fintranGetCloseBal
    @AccountId int,
    @EndDate   datetime
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayAfterEnd date = DATEADD(day, 1, CAST(@EndDate AS date));
    DECLARE @Opening decimal(18,2) =
        ISNULL((SELECT a.OpeningBalance FROM dbo.Account a WHERE a.Id = @AccountId), 0);
    DECLARE @Journal decimal(18,2) =
        ISNULL((SELECT SUM(CASE WHEN ft.FinTranTypeId = 2 THEN -ft.Amount ELSE ft.Amount END)
                FROM dbo.FinTran ft
                WHERE ft.AccountId = @AccountId
                  AND ft.TranDate < @DayAfterEnd), 0);

    SELECT CAST(@Opening + @Journal AS decimal(18,2)) AS Balance;
END
