-- usp_SecurityTran_OpenBal
-- Returns the opening balance of account @AccountId on @StartDate as one decimal value: the TotalBalance of
-- usp_SecurityTran_CloseBalV2 for the day before (see its header). One row, 0 when there is nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_OpenBal
    @AccountId INT,
    @StartDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayBefore DATETIME = DATEADD(DAY, -1, CAST(CAST(@StartDate AS DATE) AS DATETIME));
    DECLARE @Balance TABLE (SecurityMV DECIMAL(18,2), CashBalance DECIMAL(18,2), TotalBalance DECIMAL(18,2));
    INSERT INTO @Balance EXEC dbo.usp_SecurityTran_CloseBalV2 @AccountId = @AccountId, @EndDate = @DayBefore;

    SELECT CAST(ISNULL(MAX(TotalBalance), 0) AS DECIMAL(18,2)) AS OpeningBalance FROM @Balance;
END
