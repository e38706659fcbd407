-- usp_SecurityTran_OpenBalV2
-- Returns the opening balance of account @AccountId on @StartDate as one row (SecurityMV, CashBalance,
-- TotalBalance): the closing balance of the day before, from usp_SecurityTran_CloseBalV2 (see its header).
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_OpenBalV2
    @AccountId INT,
    @StartDate DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DayBefore DATETIME = DATEADD(DAY, -1, CAST(CAST(@StartDate AS DATE) AS DATETIME));

    EXEC dbo.usp_SecurityTran_CloseBalV2 @AccountId = @AccountId, @EndDate = @DayBefore;
END
