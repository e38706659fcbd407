-- usp_InsertFinTran: adds one FinTran journal row (used for the rows a pay transaction generates) and
-- returns its Id in @Id. TranDate is stored as the date only, so the caller's clean-up by PayDate.Date
-- finds the row again; FinTranFastId and DividendTranId stay NULL.
CREATE OR ALTER PROCEDURE dbo.usp_InsertFinTran
    @PortfolioId   int,
    @AccountId     int,
    @TranDate      datetime,
    @Description   nvarchar(200),
    @FinTranTypeId int,
    @FinCatgId     int,
    @Amount        decimal(18,2),
    @Id            int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.FinTran
        (PortfolioId, AccountId, TranDate, Description, FinTranTypeId, FinCatgId, Amount, CreatedAt,
         FinTranFastId, DividendTranId)
    VALUES
        (@PortfolioId, @AccountId, CAST(CAST(@TranDate AS date) AS datetime2), @Description, @FinTranTypeId,
         @FinCatgId, @Amount, SYSUTCDATETIME(), NULL, NULL);

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
