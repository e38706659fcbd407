-- usp_InsertPayTran: adds a pay transaction (one pay check) and returns its Id in @Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertPayTran
    @PayMasterId          int,
    @PayDate              datetime,
    @Year                 int,
    @GrossAmount          decimal(18,2),
    @NetAmount            decimal(18,2),
    @Retirement401KAmount decimal(18,2) = NULL,
    @Description          nvarchar(500) = NULL,
    @NetPayAccount1Amount decimal(18,2) = NULL,
    @NetPayAccount2Amount decimal(18,2) = NULL,
    @NetPayAccount3Amount decimal(18,2) = NULL,
    @Id                   int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.PayTran
        (PayMasterId, PayDate, Year, GrossAmount, NetAmount, Retirement401KAmount, Description,
         NetPayAccount1Amount, NetPayAccount2Amount, NetPayAccount3Amount, CreatedAt, UpdatedAt)
    VALUES
        (@PayMasterId, @PayDate, @Year, @GrossAmount, @NetAmount, @Retirement401KAmount, @Description,
         @NetPayAccount1Amount, @NetPayAccount2Amount, @NetPayAccount3Amount, SYSUTCDATETIME(), SYSUTCDATETIME());

    SET @Id = CAST(SCOPE_IDENTITY() AS int);
END
