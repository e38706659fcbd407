-- usp_SelectManualTranBufferAll
-- Returns every ManualTranBuffer row, columns with spaces aliased to the model's property names,
-- newest import first; with @Id (usp_SelectManualTranBuffer calls it so) only that row.
CREATE OR ALTER PROCEDURE dbo.usp_SelectManualTranBufferAll
    @Id INT = NULL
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
    WHERE @Id IS NULL OR m.Id = @Id
    ORDER BY m.ImportDate DESC, m.Id DESC;
END
