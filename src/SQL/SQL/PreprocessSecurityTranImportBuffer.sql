-- PreprocessSecurityTranImportBuffer
-- Resolves the SecurityTranImportBuffer rows of portfolio @PortfolioId (acctNum = Account.AccountNumber of an
-- account of the portfolio) against the transactions already recorded, and stores the outcome in the row:
--   account   Account by acctNum within the portfolio;
--   security  Security by symbol (else brokerageDetail_securityDetail_symbol; '*' removed); Fidelity option
--             symbols (' -AAPL250117C150') by the underlying ticker; rows without a symbol: Account.SecurityIdCash;
--   type      TranType by Mnemonic from txnDescription/autoTxnDesc, as PreprocessTranBuffer reads the Action text;
--   securityTranId  the SecurityTran of that account, security and day (and type when resolved) with the same
--             number of shares (rows without shares: the same |amount| as MarketValue);
--   finTranId the FinTran of that account and day with the same |amount|, for rows without shares that matched
--             no SecurityTran;
--   processed 1 when the row matched a SecurityTran or a FinTran, 0 when it is not recorded yet.
-- Rows of other portfolios are left as they are. Nothing is returned (the controller reads the buffer itself).
CREATE OR ALTER PROCEDURE dbo.PreprocessSecurityTranImportBuffer
    @PortfolioId INT
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE b
    SET processed      = CAST(CASE WHEN stm.Id IS NOT NULL OR ftm.Id IS NOT NULL THEN 1 ELSE 0 END AS BIT),
        securityTranId = stm.Id,
        finTranId      = CASE WHEN stm.Id IS NULL THEN ftm.Id END
    FROM dbo.SecurityTranImportBuffer AS b
    CROSS APPLY (
        SELECT TOP (1) a.Id, a.SecurityIdCash
        FROM dbo.Account AS a
        WHERE a.PortfolioId = @PortfolioId
          AND LTRIM(RTRIM(a.AccountNumber)) = LTRIM(RTRIM(b.acctNum))
        ORDER BY a.Id
    ) AS acct
    CROSS APPLY (
        SELECT LTRIM(RTRIM(REPLACE(COALESCE(NULLIF(LTRIM(RTRIM(b.symbol)), N''),
                                            b.brokerageDetail_securityDetail_symbol, N''), N'*', N''))) AS Sym,
               UPPER(LTRIM(RTRIM(ISNULL(b.txnDescription, N'') + N' ' + ISNULL(b.autoTxnDesc, N''))))   AS Act,
               ABS(ISNULL(b.amtDetail_shares, 0))                                                         AS Shares,
               ABS(ISNULL(CAST(b.amount AS DECIMAL(19,4)), 0))                                            AS Amt
    ) AS v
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
    CROSS APPLY (
        SELECT CASE WHEN LEFT(v.Sym, 1) = N'-' THEN LTRIM(SUBSTRING(v.Sym, 2, 250)) ELSE v.Sym END AS Body
    ) AS bd
    CROSS APPLY (
        SELECT PATINDEX(N'%[0-9]%', bd.Body) AS P
    ) AS p
    CROSS APPLY (
        SELECT CASE WHEN (LEFT(v.Sym, 1) = N'-' OR m.Mnemonic IN ('BO', 'SO', 'BC', 'SC', 'EX', 'AS'))
                     AND p.P > 1
                     AND SUBSTRING(bd.Body, p.P, 6) NOT LIKE N'%[^0-9]%'
                     AND LEN(SUBSTRING(bd.Body, p.P, 6)) = 6
                     AND SUBSTRING(bd.Body, p.P + 6, 1) IN (N'C', N'P')
                     AND TRY_CONVERT(DECIMAL(18,4), SUBSTRING(bd.Body, p.P + 7, 20)) IS NOT NULL
                    THEN LEFT(bd.Body, CASE WHEN p.P > 1 THEN p.P - 1 ELSE 0 END) END AS Ticker
    ) AS o
    OUTER APPLY (
        SELECT TOP (1) t.Id
        FROM dbo.TranType AS t
        WHERE t.Mnemonic = m.Mnemonic
        ORDER BY t.Id
    ) AS tt
    OUTER APPLY (
        SELECT TOP (1) s.Id
        FROM dbo.Security AS s
        WHERE s.Symbol = COALESCE(o.Ticker, NULLIF(v.Sym, N''))
        ORDER BY s.Id
    ) AS sec
    CROSS APPLY (
        SELECT COALESCE(sec.Id, CASE WHEN v.Sym = N'' THEN acct.SecurityIdCash END) AS SecurityId
    ) AS r
    OUTER APPLY (
        SELECT TOP (1) st.Id
        FROM dbo.SecurityTran AS st
        WHERE st.AccountId  = acct.Id
          AND st.SecurityId = r.SecurityId
          AND b.[date] IS NOT NULL
          AND CAST(st.TranDate AS DATE) = CAST(b.[date] AS DATE)
          AND (tt.Id IS NULL OR st.TranTypeId = tt.Id)
          AND (   (v.Shares <> 0 AND ABS(ABS(st.Quantity) - v.Shares) < 0.001)
               OR (v.Shares = 0  AND ABS(ABS(st.MarketValue) - v.Amt) < 0.01))
        ORDER BY st.Id
    ) AS stm
    OUTER APPLY (
        SELECT TOP (1) ft.Id
        FROM dbo.FinTran AS ft
        WHERE v.Shares = 0
          AND v.Amt <> 0
          AND ft.AccountId = acct.Id
          AND b.[date] IS NOT NULL
          AND CAST(ft.TranDate AS DATE) = CAST(b.[date] AS DATE)
          AND ABS(ABS(ft.Amount) - v.Amt) < 0.01
        ORDER BY ft.Id
    ) AS ftm;
END
