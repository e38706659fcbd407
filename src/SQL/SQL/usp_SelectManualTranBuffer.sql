-- usp_SelectManualTranBuffer
-- Returns the ManualTranBuffer row @Id (no row when it does not exist), columns with spaces aliased
-- to the model's property names.
CREATE OR ALTER PROCEDURE dbo.usp_SelectManualTranBuffer
    @Id INT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        m.Id,
        m.[Run Date]          AS RunDate,
        m.Account,
        m.[Action],
        m.Symbol,
        m.[Description],
        m.[Type],
        m.[Exchange Quantity] AS ExchangeQuantity,
        m.[Exchange Currency] AS ExchangeCurrency,
        m.Quantity,
        m.Currency,
        m.Price,
        m.[Exchange Rate]     AS ExchangeRate,
        m.Commission,
        m.Fees,
        m.[Accrued Interest]  AS AccruedInterest,
        m.Amount,
        m.[Settlement Date]   AS SettlementDate,
        m.AccountId,
        m.SecurityId,
        m.TranTypeId,
        m.isOption,
        m.securityTicker,
        m.StrikePrice,
        m.optiontype,
        m.ProcessingStatus,
        m.ProcessingNote,
        m.Entered,
        m.FileHash,
        m.ImportDate
    FROM dbo.ManualTranBuffer AS m
    WHERE m.Id = @Id;
END
