-- FinTranFastUpsert: saves one fast-entry grid row. The row of the same portfolio, account, category,
-- month and year is updated in place (its Id is kept: FinTran rows link to it through FinTranFastId);
-- otherwise a row is inserted. Returns the row's Id as the only column of a single row.
CREATE OR ALTER PROCEDURE dbo.FinTranFastUpsert
    @PortfolioId int,
    @AccountId   int,
    @FinCatgId   int,
    @EntryMonth  int,
    @EntryYear   int,
    @Data01      decimal(18,2) = 0,
    @Data02      decimal(18,2) = 0,
    @Data03      decimal(18,2) = 0,
    @Data04      decimal(18,2) = 0,
    @Data05      decimal(18,2) = 0,
    @Data06      decimal(18,2) = 0,
    @Data07      decimal(18,2) = 0,
    @Data08      decimal(18,2) = 0,
    @Data09      decimal(18,2) = 0,
    @Data10      decimal(18,2) = 0
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Id int;

    BEGIN TRANSACTION;

    SELECT TOP (1) @Id = Id
    FROM dbo.FinTranFast WITH (UPDLOCK, HOLDLOCK)
    WHERE PortfolioId = @PortfolioId
      AND AccountId   = @AccountId
      AND FinCatgId   = @FinCatgId
      AND EntryMonth  = @EntryMonth
      AND EntryYear   = @EntryYear
    ORDER BY Id;

    IF @Id IS NULL
    BEGIN
        INSERT INTO dbo.FinTranFast
            (PortfolioId, AccountId, FinCatgId, EntryMonth, EntryYear,
             Data01, Data02, Data03, Data04, Data05, Data06, Data07, Data08, Data09, Data10,
             CreatedAt, UpdatedAt)
        VALUES
            (@PortfolioId, @AccountId, @FinCatgId, @EntryMonth, @EntryYear,
             ISNULL(@Data01, 0), ISNULL(@Data02, 0), ISNULL(@Data03, 0), ISNULL(@Data04, 0), ISNULL(@Data05, 0),
             ISNULL(@Data06, 0), ISNULL(@Data07, 0), ISNULL(@Data08, 0), ISNULL(@Data09, 0), ISNULL(@Data10, 0),
             SYSUTCDATETIME(), SYSUTCDATETIME());

        SET @Id = CAST(SCOPE_IDENTITY() AS int);
    END
    ELSE
    BEGIN
        UPDATE dbo.FinTranFast
        SET Data01    = ISNULL(@Data01, 0),
            Data02    = ISNULL(@Data02, 0),
            Data03    = ISNULL(@Data03, 0),
            Data04    = ISNULL(@Data04, 0),
            Data05    = ISNULL(@Data05, 0),
            Data06    = ISNULL(@Data06, 0),
            Data07    = ISNULL(@Data07, 0),
            Data08    = ISNULL(@Data08, 0),
            Data09    = ISNULL(@Data09, 0),
            Data10    = ISNULL(@Data10, 0),
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @Id;
    END

    COMMIT TRANSACTION;

    SELECT @Id AS Id;
END
