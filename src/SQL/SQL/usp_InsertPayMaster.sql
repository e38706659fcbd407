-- usp_InsertPayMaster: adds a pay master (where gross, net and 401K pay go) and returns its Id in @Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPayMaster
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
    @NetPayAccount3Percentage decimal(18,2),
    @Id                       int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.PayMaster
        (PortfolioId, Description, Active, GrossPayAccountId, NetPayAccount1Id, NetPayAccount2Id, NetPayAccount3Id,
         Retirement401KAccountId, NetPayAccount1Percentage, NetPayAccount2Percentage, NetPayAccount3Percentage,
         CreatedAt, UpdatedAt)
    VALUES
        (@PortfolioId, @Description, @Active, @GrossPayAccountId, @NetPayAccount1Id, @NetPayAccount2Id, @NetPayAccount3Id,
         @Retirement401KAccountId, ISNULL(@NetPayAccount1Percentage, 0), ISNULL(@NetPayAccount2Percentage, 0),
         ISNULL(@NetPayAccount3Percentage, 0), SYSUTCDATETIME(), SYSUTCDATETIME());

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
