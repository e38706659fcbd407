-- usp_InsertUpdateDividendTran
-- Upserts one DividendTran row on its natural key (PortfolioId, AccountId, SecurityId, Year):
-- updates the twelve month amounts of the existing row, or inserts a new row.
-- CreatedAt is set on insert, UpdatedAt on every call. @Id returns the row's Id.
CREATE OR ALTER PROCEDURE dbo.usp_InsertUpdateDividendTran
    @PortfolioId INT,
    @AccountId   INT,
    @SecurityId  INT,
    @Year        INT,
    @Month01     DECIMAL(18, 2),
    @Month02     DECIMAL(18, 2),
    @Month03     DECIMAL(18, 2),
    @Month04     DECIMAL(18, 2),
    @Month05     DECIMAL(18, 2),
    @Month06     DECIMAL(18, 2),
    @Month07     DECIMAL(18, 2),
    @Month08     DECIMAL(18, 2),
    @Month09     DECIMAL(18, 2),
    @Month10     DECIMAL(18, 2),
    @Month11     DECIMAL(18, 2),
    @Month12     DECIMAL(18, 2),
    @Id          INT = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Now DATETIME2 = SYSDATETIME();

    BEGIN TRANSACTION;

    SET @Id = NULL;

    SELECT @Id = Id
    FROM dbo.DividendTran WITH (UPDLOCK, HOLDLOCK)
    WHERE PortfolioId = @PortfolioId
      AND AccountId = @AccountId
      AND SecurityId = @SecurityId
      AND [Year] = @Year;

    IF @Id IS NOT NULL
    BEGIN
        UPDATE dbo.DividendTran
        SET Month01   = ISNULL(@Month01, 0),
            Month02   = ISNULL(@Month02, 0),
            Month03   = ISNULL(@Month03, 0),
            Month04   = ISNULL(@Month04, 0),
            Month05   = ISNULL(@Month05, 0),
            Month06   = ISNULL(@Month06, 0),
            Month07   = ISNULL(@Month07, 0),
            Month08   = ISNULL(@Month08, 0),
            Month09   = ISNULL(@Month09, 0),
            Month10   = ISNULL(@Month10, 0),
            Month11   = ISNULL(@Month11, 0),
            Month12   = ISNULL(@Month12, 0),
            UpdatedAt = @Now
        WHERE Id = @Id;
    END
    ELSE
    BEGIN
        INSERT INTO dbo.DividendTran
            (PortfolioId, AccountId, SecurityId, [Year],
             Month01, Month02, Month03, Month04, Month05, Month06,
             Month07, Month08, Month09, Month10, Month11, Month12,
             CreatedAt, UpdatedAt)
        VALUES
            (@PortfolioId, @AccountId, @SecurityId, @Year,
             ISNULL(@Month01, 0), ISNULL(@Month02, 0), ISNULL(@Month03, 0),
             ISNULL(@Month04, 0), ISNULL(@Month05, 0), ISNULL(@Month06, 0),
             ISNULL(@Month07, 0), ISNULL(@Month08, 0), ISNULL(@Month09, 0),
             ISNULL(@Month10, 0), ISNULL(@Month11, 0), ISNULL(@Month12, 0),
             @Now, @Now);

        SET @Id = CAST(SCOPE_IDENTITY() AS INT);
    END

    COMMIT TRANSACTION;
END
