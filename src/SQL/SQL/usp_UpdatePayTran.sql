-- usp_UpdatePayTran: rewrites every field of pay transaction @Id and stamps UpdatedAt
-- (its expense lines are replaced by the caller).
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePayTran
    @Id                   int,
    @PayMasterId          int,
    @PayDate              datetime,
    @Year                 int,
    @GrossAmount          decimal(18,2),
    @NetAmount            decimal(18,2),
    @Retirement401KAmount decimal(18,2) = NULL,
    @Description          nvarchar(500) = NULL,
    @NetPayAccount1Amount decimal(18,2) = NULL,
    @NetPayAccount2Amount decimal(18,2) = NULL,
    @NetPayAccount3Amount decimal(18,2) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PayTran
    SET PayMasterId          = @PayMasterId,
        PayDate              = @PayDate,
        Year                 = @Year,
        GrossAmount          = @GrossAmount,
        NetAmount            = @NetAmount,
        Retirement401KAmount = @Retirement401KAmount,
        Description          = @Description,
        NetPayAccount1Amount = @NetPayAccount1Amount,
        NetPayAccount2Amount = @NetPayAccount2Amount,
        NetPayAccount3Amount = @NetPayAccount3Amount,
        UpdatedAt            = SYSUTCDATETIME()
    WHERE Id = @Id;
END
