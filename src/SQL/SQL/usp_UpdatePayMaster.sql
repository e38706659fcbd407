-- usp_UpdatePayMaster: rewrites every field of pay master @Id and stamps UpdatedAt.
CREATE OR ALTER PROCEDURE dbo.usp_UpdatePayMaster
    @Id                       int,
    @PortfolioId              int,
    @Description              nvarchar(100),
    @Active                   bit,
    @GrossPayAccountId        int,
    @NetPayAccount1Id         int,
    @NetPayAccount2Id         int = NULL,
    @NetPayAccount3Id         int = NULL,
    @Retirement401KAccountId  int = NULL,
    @NetPayAccount1Percentage decimal(18,2),
    @NetPayAccount2Percentage decimal(18,2),
    @NetPayAccount3Percentage decimal(18,2)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PayMaster
    SET PortfolioId              = @PortfolioId,
        Description              = @Description,
        Active                   = @Active,
        GrossPayAccountId        = @GrossPayAccountId,
        NetPayAccount1Id         = @NetPayAccount1Id,
        NetPayAccount2Id         = @NetPayAccount2Id,
        NetPayAccount3Id         = @NetPayAccount3Id,
        Retirement401KAccountId  = @Retirement401KAccountId,
        NetPayAccount1Percentage = ISNULL(@NetPayAccount1Percentage, 0),
        NetPayAccount2Percentage = ISNULL(@NetPayAccount2Percentage, 0),
        NetPayAccount3Percentage = ISNULL(@NetPayAccount3Percentage, 0),
        UpdatedAt                = SYSUTCDATETIME()
    WHERE Id = @Id;
END
