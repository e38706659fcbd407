-- FinTranFastGetTransactionImpacts: what moves the cash of account @AccountId in month @EntryMonth of
-- @EntryYear apart from the fast-entry grid. One row, all columns decimal(18,2) NOT NULL:
--   SecurityTranImpact   SecurityTran.MarketValue seen from the cash side. Security-side types
--                        (TranType.forSecurity 1 or NULL): 'add' (buy, reinvest, buy to open/close) lowers cash,
--                        'subtract' (sell, sell to open/close) raises it. Cash-side types (forSecurity 0: interest,
--                        deposit, withdrawal, fee) and DV (cash dividend) move cash the way AddOrSubtract says.
--   RecurringTranImpact  Amount of the account's active RecurringTransaction rows whose occurrence in the month
--                        (DayOfMonth, capped at the month's last day) lies within StartDate .. EndDate (NULL = open).
--   OtherTranImpact      FinTran rows of the month not made by the grid (FinTranFastId IS NULL);
--                        expense (FinTranTypeId 2) subtracts, every other type adds.
--   TotalOtherTransactionsImpact  the sum of the three.
CREATE OR ALTER PROCEDURE dbo.FinTranFastGetTransactionImpacts
    @AccountId  int,
    @EntryMonth int,
    @EntryYear  int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @MonthStart date = DATEFROMPARTS(@EntryYear, @EntryMonth, 1);
    DECLARE @MonthEnd   date = EOMONTH(@MonthStart);
    DECLARE @NextMonth  date = DATEADD(day, 1, @MonthEnd);

    DECLARE @SecurityTranImpact  decimal(18,2);
    DECLARE @RecurringTranImpact decimal(18,2);
    DECLARE @OtherTranImpact     decimal(18,2);

    SELECT @SecurityTranImpact = ISNULL(SUM(
               CASE
                   WHEN tt.Mnemonic = 'DV' OR tt.forSecurity = 0
                       THEN CASE WHEN tt.AddOrSubtract = N'subtract' THEN -st.MarketValue ELSE st.MarketValue END
                   ELSE CASE WHEN tt.AddOrSubtract = N'subtract' THEN st.MarketValue ELSE -st.MarketValue END
               END), 0)
    FROM dbo.SecurityTran st
    LEFT JOIN dbo.TranType tt ON tt.Id = st.TranTypeId
    WHERE st.AccountId = @AccountId
      AND st.TranDate >= @MonthStart
      AND st.TranDate < @NextMonth;

    SELECT @RecurringTranImpact = ISNULL(SUM(rt.Amount), 0)
    FROM dbo.RecurringTransaction rt
    CROSS APPLY (SELECT DATEADD(day,
                                CASE
                                    WHEN rt.DayOfMonth < 1 THEN 0
                                    WHEN rt.DayOfMonth > DAY(@MonthEnd) THEN DAY(@MonthEnd) - 1
                                    ELSE rt.DayOfMonth - 1
                                END,
                                @MonthStart) AS OccursOn) o
    WHERE rt.AccountId = @AccountId
      AND rt.Active = 1
      AND CAST(rt.StartDate AS date) <= o.OccursOn
      AND (rt.EndDate IS NULL OR CAST(rt.EndDate AS date) >= o.OccursOn);

    SELECT @OtherTranImpact = ISNULL(SUM(CASE WHEN ft.FinTranTypeId = 2 THEN -ft.Amount ELSE ft.Amount END), 0)
    FROM dbo.FinTran ft
    WHERE ft.AccountId = @AccountId
      AND ft.FinTranFastId IS NULL
      AND ft.TranDate >= @MonthStart
      AND ft.TranDate < @NextMonth;

    SELECT CAST(@SecurityTranImpact AS decimal(18,2))  AS SecurityTranImpact,
           CAST(@RecurringTranImpact AS decimal(18,2)) AS RecurringTranImpact,
           CAST(@OtherTranImpact AS decimal(18,2))     AS OtherTranImpact,
           CAST(@SecurityTranImpact + @RecurringTranImpact + @OtherTranImpact AS decimal(18,2))
                                                       AS TotalOtherTransactionsImpact;
END
