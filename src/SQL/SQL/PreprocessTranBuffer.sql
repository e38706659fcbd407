-- PreprocessTranBuffer
-- Resolves the TranBuffer rows of portfolio @PortfolioId (rows whose AccountId is an account of the portfolio)
-- and returns them. Per row:
--   AccountId       the portfolio's account whose AccountNumber is the CSV Account text (exact, else contained
--                   in the text); otherwise the account the import was made for stays.
--   isOption        1 for Fidelity option symbols (' -AAPL250117C150': ticker, expiry yymmdd, C/P, strike)
--                   and option actions; securityTicker and StrikePrice are parsed from the symbol.
--   TranTypeId      TranType by Mnemonic from the Action text (YOU BOUGHT -> B, YOU SOLD -> S, REINVESTMENT -> DI,
--                   DIVIDEND RECEIVED -> DV, INTEREST -> IN, FEE -> FE, opening/closing transactions -> BO/SO/BC/SC,
--                   EXPIRED -> EX, ASSIGNED -> AS, funds transfers/deposits -> DP/WD).
--   SecurityId      Security by Symbol (options: by the underlying ticker); cash rows (no symbol, or a transaction
--                   type not for a security, no quantity and an unknown symbol) use Account.SecurityIdCash.
--   ProcessingStatus / ProcessingNote, first that applies:
--                   'Manual-Processing'       the row is already in ManualTranBuffer (not posted again),
--                   'Skipped-CorporateAction' merger, split, spin-off, reorganisation, tender, redemption ...
--                                             (not posted; replacetrans copies it to ManualTranBuffer),
--                   'LookupTranType'          action not recognised (or option symbol with a non-option action),
--                   'LookupOptions'           option whose ticker, strike or underlying security is not resolved,
--                   'LookupSecurity'          security not found,
--                   'Validated'               ready for ReplaceTrans.
-- Result: the portfolio's buffer rows, columns in the order TranImportController reads them by ordinal.
CREATE OR ALTER PROCEDURE dbo.PreprocessTranBuffer
    @PortfolioId INT
AS
BEGIN
    SET NOCOUNT ON;

    -- 1. Account: re-point rows whose Account text names another account of the portfolio.
    UPDATE tb
    SET AccountId = acct.Id
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    CROSS APPLY (
        SELECT TOP (1) x.Id
        FROM dbo.Account AS x
        WHERE x.PortfolioId = @PortfolioId
          AND LEN(LTRIM(RTRIM(ISNULL(x.AccountNumber, N'')))) > 0
          AND (   LTRIM(RTRIM(x.AccountNumber)) = LTRIM(RTRIM(tb.Account))
               OR (    LEN(LTRIM(RTRIM(x.AccountNumber))) >= 4
                   AND CHARINDEX(LTRIM(RTRIM(x.AccountNumber)), tb.Account) > 0))
        ORDER BY CASE WHEN LTRIM(RTRIM(x.AccountNumber)) = LTRIM(RTRIM(tb.Account)) THEN 0 ELSE 1 END,
                 LEN(LTRIM(RTRIM(x.AccountNumber))) DESC,
                 x.Id
    ) AS acct
    WHERE acct.Id <> tb.AccountId;

    -- 2. Option flag, ticker and strike, transaction type and security.
    UPDATE tb
    SET isOption       = opt.IsOption,
        securityTicker = CASE WHEN opt.IsOption = 1 THEN o.Ticker END,
        StrikePrice    = CASE WHEN opt.IsOption = 1 THEN o.Strike END,
        TranTypeId     = CASE WHEN m.Mnemonic IS NOT NULL THEN tt.Id ELSE NULLIF(tb.TranTypeId, 0) END,
        SecurityId     = COALESCE(
                             sec.Id,
                             CASE WHEN opt.IsOption = 0
                                   AND (   v.Sym = N''
                                        OR (tt.forSecurity = 0 AND ISNULL(tb.Quantity, 0) = 0))
                                  THEN a.SecurityIdCash END,
                             NULLIF(tb.SecurityId, 0))
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    CROSS APPLY (
        SELECT LTRIM(RTRIM(REPLACE(ISNULL(tb.Symbol, N''), N'*', N''))) AS Sym,
               UPPER(LTRIM(RTRIM(ISNULL(tb.Action, N''))))              AS Act
    ) AS v
    CROSS APPLY (
        SELECT CASE WHEN LEFT(v.Sym, 1) = N'-' THEN LTRIM(SUBSTRING(v.Sym, 2, 50)) ELSE v.Sym END AS Body
    ) AS b
    CROSS APPLY (
        SELECT PATINDEX(N'%[0-9]%', b.Body) AS P
    ) AS p
    CROSS APPLY (
        SELECT SUBSTRING(b.Body, p.P, 6)      AS Ymd,
               SUBSTRING(b.Body, p.P + 6, 1)  AS CallPut,
               SUBSTRING(b.Body, p.P + 7, 20) AS StrikeText
    ) AS ps
    CROSS APPLY (
        SELECT CASE WHEN p.P > 1
                     AND LEN(ps.Ymd) = 6
                     AND ps.Ymd NOT LIKE N'%[^0-9]%'
                     AND ps.CallPut IN (N'C', N'P')
                     AND TRY_CONVERT(DATE, N'20' + ps.Ymd, 112) IS NOT NULL
                     AND TRY_CONVERT(DECIMAL(18,4), ps.StrikeText) IS NOT NULL
                    THEN 1 ELSE 0 END AS Parsed
    ) AS ok
    CROSS APPLY (
        SELECT CASE WHEN ok.Parsed = 1 THEN LEFT(b.Body, CASE WHEN p.P > 1 THEN p.P - 1 ELSE 0 END) END AS Ticker,
               CASE WHEN ok.Parsed = 1 THEN TRY_CONVERT(DECIMAL(18,4), ps.StrikeText) END            AS Strike
    ) AS o
    CROSS APPLY (
        SELECT CASE
                   WHEN v.Act LIKE N'YOU SOLD OPENING TRANSACTION%'    THEN 'SO'
                   WHEN v.Act LIKE N'YOU BOUGHT CLOSING TRANSACTION%'  THEN 'BC'
                   WHEN v.Act LIKE N'YOU BOUGHT OPENING TRANSACTION%'  THEN 'BO'
                   WHEN v.Act LIKE N'YOU SOLD CLOSING TRANSACTION%'    THEN 'SC'
                   WHEN v.Act LIKE N'EXPIRED%'                         THEN 'EX'
                   WHEN v.Act LIKE N'ASSIGNED%'                        THEN 'AS'
                   WHEN v.Act LIKE N'YOU BOUGHT%'                      THEN 'B'
                   WHEN v.Act LIKE N'YOU SOLD%'                        THEN 'S'
                   WHEN v.Act LIKE N'REINVESTMENT%'                    THEN 'DI'
                   WHEN v.Act LIKE N'DIVIDEND RECEIVED%'               THEN 'DV'
                   WHEN v.Act LIKE N'INTEREST%'                        THEN 'IN'
                   WHEN N' ' + v.Act + N' ' LIKE N'% FEE %'
                     OR N' ' + v.Act + N' ' LIKE N'% FEES %'           THEN 'FE'
                   WHEN v.Act LIKE N'ELECTRONIC FUNDS TRANSFER RECEIVED%'
                     OR v.Act LIKE N'DIRECT DEPOSIT%'
                     OR v.Act LIKE N'CASH CONTRIBUTION%'
                     OR v.Act LIKE N'TRANSFERRED FROM%'                THEN 'DP'
                   WHEN v.Act LIKE N'ELECTRONIC FUNDS TRANSFER PAID%'
                     OR v.Act LIKE N'DIRECT DEBIT%'
                     OR v.Act LIKE N'TRANSFERRED TO%'                  THEN 'WD'
               END AS Mnemonic
    ) AS m
    OUTER APPLY (
        SELECT TOP (1) t.Id, t.isOption, t.forSecurity
        FROM dbo.TranType AS t
        WHERE (m.Mnemonic IS NOT NULL AND t.Mnemonic = m.Mnemonic)
           OR (m.Mnemonic IS NULL AND t.Id = tb.TranTypeId)
        ORDER BY t.Id
    ) AS tt
    CROSS APPLY (
        SELECT CAST(CASE WHEN LEFT(v.Sym, 1) = N'-' OR tt.isOption = 1 THEN 1 ELSE 0 END AS BIT) AS IsOption
    ) AS opt
    OUTER APPLY (
        SELECT TOP (1) s.Id
        FROM dbo.Security AS s
        WHERE s.Symbol = CASE WHEN opt.IsOption = 1 THEN o.Ticker ELSE NULLIF(v.Sym, N'') END
        ORDER BY s.Id
    ) AS sec;

    -- 3. Status and note.
    UPDATE tb
    SET ProcessingStatus = r.Status,
        ProcessingNote   = LEFT(r.Note, 500)
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    CROSS APPLY (
        SELECT UPPER(LTRIM(RTRIM(ISNULL(tb.Action, N'')))) AS Act,
               LTRIM(RTRIM(ISNULL(tb.Symbol, N'')))        AS Sym
    ) AS v
    OUTER APPLY (
        SELECT TOP (1) t.Id, t.Mnemonic, t.isOption
        FROM dbo.TranType AS t
        WHERE t.Id = tb.TranTypeId
    ) AS tt
    OUTER APPLY (
        SELECT TOP (1) s.Id
        FROM dbo.Security AS s
        WHERE s.Id = tb.SecurityId
    ) AS sec
    CROSS APPLY (
        SELECT CASE
                   WHEN EXISTS (
                        SELECT 1
                        FROM dbo.ManualTranBuffer AS mb
                        WHERE CAST(mb.[Run Date] AS DATE) = CAST(tb.[Run Date] AS DATE)
                          AND ISNULL(mb.Action, N'') = ISNULL(tb.Action, N'')
                          AND ISNULL(mb.Symbol, N'') = ISNULL(tb.Symbol, N'')
                          AND (mb.Amount = tb.Amount OR (mb.Amount IS NULL AND tb.Amount IS NULL))
                          AND (mb.AccountId = tb.AccountId OR ISNULL(mb.Account, N'') = ISNULL(tb.Account, N'')))
                       THEN 1
                   WHEN tt.Id IS NULL
                    AND (   v.Act LIKE N'%MERGER%'
                         OR v.Act LIKE N'%SPLIT%'
                         OR v.Act LIKE N'%SPIN%OFF%'
                         OR v.Act LIKE N'%SPINOFF%'
                         OR v.Act LIKE N'%REORG%'
                         OR v.Act LIKE N'%TENDER%'
                         OR v.Act LIKE N'%NAME CHANGE%'
                         OR v.Act LIKE N'%SYMBOL CHANGE%'
                         OR v.Act LIKE N'%REDEMPTION%'
                         OR v.Act LIKE N'%CORPORATE ACTION%')
                       THEN 2
                   WHEN tt.Id IS NULL
                       THEN 3
                   WHEN tb.isOption = 1 AND ISNULL(tt.isOption, 0) = 0
                       THEN 4
                   WHEN tb.isOption = 1 AND (tb.securityTicker IS NULL OR tb.StrikePrice IS NULL)
                       THEN 5
                   WHEN tb.isOption = 1 AND sec.Id IS NULL
                       THEN 6
                   WHEN sec.Id IS NULL
                       THEN 7
                   ELSE 8
               END AS Code
    ) AS c
    CROSS APPLY (
        SELECT CASE c.Code
                   WHEN 1 THEN N'Manual-Processing'
                   WHEN 2 THEN N'Skipped-CorporateAction'
                   WHEN 3 THEN N'LookupTranType'
                   WHEN 4 THEN N'LookupTranType'
                   WHEN 5 THEN N'LookupOptions'
                   WHEN 6 THEN N'LookupOptions'
                   WHEN 7 THEN N'LookupSecurity'
                   ELSE N'Validated'
               END AS Status,
               CASE c.Code
                   WHEN 1 THEN N'Already in ManualTranBuffer; not posted'
                   WHEN 2 THEN N'Corporate action; not posted, moved to ManualTranBuffer on replace'
                   WHEN 3 THEN N'Transaction type not recognised from action: ' + ISNULL(tb.Action, N'')
                   WHEN 4 THEN N'Option symbol ' + v.Sym + N' with a non-option action: ' + ISNULL(tb.Action, N'')
                   WHEN 5 THEN N'Option symbol not parsed (ticker, expiry, call/put, strike): ' + v.Sym
                   WHEN 6 THEN N'Underlying security not found for option ticker: ' + ISNULL(tb.securityTicker, N'')
                   WHEN 7 THEN CASE WHEN v.Sym = N''
                                    THEN N'No symbol and the account has no cash security'
                                    ELSE N'Security not found: ' + v.Sym END
                   ELSE N'Ready to post (' + ISNULL(tt.Mnemonic, N'') + N')'
               END AS Note
    ) AS r;

    -- 4. The portfolio's buffer rows, by ordinal as the controller reads them.
    SELECT
        tb.[Run Date],
        tb.Account,
        tb.Action,
        tb.Symbol,
        tb.Description,
        tb.Type,
        tb.[Exchange Quantity],
        tb.[Exchange Currency],
        tb.Quantity,
        tb.Currency,
        tb.Price,
        tb.[Exchange Rate],
        tb.Commission,
        tb.Fees,
        tb.[Accrued Interest],
        tb.Amount,
        tb.[Settlement Date],
        tb.AccountId,
        tb.SecurityId,
        tb.TranTypeId,
        tb.isOption,
        tb.securityTicker,
        tb.StrikePrice,
        tb.ProcessingStatus,
        tb.ProcessingNote
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    ORDER BY tb.[Run Date], tb.AccountId, tb.Symbol;
END
