-- usp_SecurityTran_CloseBal
-- Returns the closing balance of account @AccountId on @EndDate as one decimal value: the TotalBalance of
-- usp_SecurityTran_CloseBalV2 for the same date (see its header). One row, 0 when there is nothing to sum.
CREATE OR ALTER PROCEDURE dbo.usp_SecurityTran_CloseBal
    @AccountId INT,
    @EndDate   DATETIME
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @Balance TABLE (SecurityMV DECIMAL(18,2), CashBalance DECIMAL(18,2), TotalBalance DECIMAL(18,2));
    INSERT INTO @Balance EXEC dbo.usp_SecurityTran_CloseBalV2 @AccountId = @AccountId, @EndDate = @EndDate;

    SELECT CAST(ISNULL(MAX(TotalBalance), 0) AS DECIMAL(18,2)) AS ClosingBalance FROM @Balance;
END
