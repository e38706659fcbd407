-- usp_InsertManualTranBuffer
-- Inserts one ManualTranBuffer row (ImportDate = now) and returns its Id in @Id.
-- Called with positional EXEC: parameter order is fixed.
CREATE OR ALTER PROCEDURE dbo.usp_InsertManualTranBuffer
    @RunDate          DATETIME,
    @Account          NVARCHAR(100),
    @Action           NVARCHAR(500),
    @Symbol           NVARCHAR(50),
    @Description      NVARCHAR(500),
    @Type             NVARCHAR(50),
    @ExchangeQuantity DECIMAL(18,4),
    @ExchangeCurrency NVARCHAR(10),
    @Quantity         DECIMAL(18,4),
    @Currency         NVARCHAR(10),
    @Price            DECIMAL(18,4),
    @ExchangeRate     DECIMAL(18,6),
    @Commission       DECIMAL(18,4),
    @Fees             DECIMAL(18,4),
    @AccruedInterest  DECIMAL(18,4),
    @Amount           DECIMAL(18,4),
    @SettlementDate   DATETIME,
    @AccountId        INT,
    @SecurityId       INT,
    @TranTypeId       INT,
    @IsOption         BIT,
    @SecurityTicker   NVARCHAR(50),
    @StrikePrice      DECIMAL(18,4),
    @OptionType       NVARCHAR(20),
    @ProcessingStatus NVARCHAR(50),
    @ProcessingNote   NVARCHAR(1000),
    @Entered          BIT,
    @FileHash         NVARCHAR(64),
    @Id               INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.ManualTranBuffer (
        [Run Date], Account, [Action], Symbol, [Description], [Type],
        [Exchange Quantity], [Exchange Currency], Quantity, Currency,
        Price, [Exchange Rate], Commission, Fees, [Accrued Interest],
        Amount, [Settlement Date], AccountId, SecurityId, TranTypeId,
        isOption, securityTicker, StrikePrice, optiontype,
        ProcessingStatus, ProcessingNote, Entered, FileHash, ImportDate
    )
    VALUES (
        @RunDate, @Account, @Action, @Symbol, @Description, @Type,
        @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
        @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest,
        @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId,
        @IsOption, @SecurityTicker, @StrikePrice, @OptionType,
        @ProcessingStatus, @ProcessingNote, ISNULL(@Entered, 0), @FileHash, GETDATE()
    );

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
