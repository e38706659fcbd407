-- insertTranBuffer
-- Adds one row of a brokerage history CSV to TranBuffer. @AccountId is the account chosen for the import;
-- ProcessingStatus and ProcessingNote stay NULL until PreprocessTranBuffer resolves the row.
CREATE OR ALTER PROCEDURE dbo.insertTranBuffer
    @RunDate          DATETIME,
    @Account          NVARCHAR(100) = NULL,
    @Action           NVARCHAR(500) = NULL,
    @Symbol           NVARCHAR(50)  = NULL,
    @Description      NVARCHAR(255) = NULL,
    @Type             NVARCHAR(50)  = NULL,
    @ExchangeQuantity DECIMAL(18,4) = NULL,
    @ExchangeCurrency NVARCHAR(10)  = NULL,
    @Quantity         DECIMAL(18,4) = NULL,
    @Currency         NVARCHAR(10)  = NULL,
    @Price            DECIMAL(18,4) = NULL,
    @ExchangeRate     DECIMAL(18,6) = NULL,
    @Commission       DECIMAL(18,2) = NULL,
    @Fees             DECIMAL(18,2) = NULL,
    @AccruedInterest  DECIMAL(18,2) = NULL,
    @Amount           DECIMAL(18,2) = NULL,
    @SettlementDate   DATETIME      = NULL,
    @AccountId        INT           = NULL,
    @SecurityId       INT           = NULL,
    @TranTypeId       INT           = NULL,
    @IsOption         BIT           = NULL
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.TranBuffer (
        [Run Date], Account, Action, Symbol, Description, Type,
        [Exchange Quantity], [Exchange Currency], Quantity, Currency,
        Price, [Exchange Rate], Commission, Fees, [Accrued Interest], Amount, [Settlement Date],
        AccountId, SecurityId, TranTypeId, isOption
    )
    VALUES (
        @RunDate, @Account, @Action, @Symbol, @Description, @Type,
        @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
        @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest, @Amount, @SettlementDate,
        @AccountId, NULLIF(@SecurityId, 0), NULLIF(@TranTypeId, 0), @IsOption
    );
END
