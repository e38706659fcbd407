-- usp_InsertFinTran: adds one FinTran journal row (used for the rows a pay transaction generates) and
-- returns its Id in @Id. TranDate is stored as the date only; @PayTranId links the row to its pay transaction,
-- whose clean-up deletes by it; FinTranFastId and DividendTranId stay NULL.
CREATE OR ALTER PROCEDURE dbo.usp_InsertFinTran
    @PortfolioId   int,
    @AccountId     int,
    @TranDate      datetime,
    @Description   nvarchar(200),
    @FinTranTypeId int,
    @FinCatgId     int,
    @Amount        decimal(18,2),
    @Id            int OUTPUT,
    @PayTranId     int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.FinTran
        (PortfolioId, AccountId, TranDate, Description, FinTranTypeId, FinCatgId, Amount, CreatedAt,
         FinTranFastId, DividendTranId, PayTranId)
    VALUES
        (@PortfolioId, @AccountId, CAST(CAST(@TranDate AS date) AS datetime2), @Description, @FinTranTypeId,
         @FinCatgId, @Amount, SYSUTCDATETIME(), NULL, NULL, @PayTranId);

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
