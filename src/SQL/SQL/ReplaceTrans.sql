-- ReplaceTrans
-- Posts the preprocessed TranBuffer rows of portfolio @PortfolioId into SecurityTran, in one transaction:
--   rows posted: status 'Validated' (or 'Finalized' by an earlier run, so a repeated call gives the same result)
--   with AccountId (an account of the portfolio), SecurityId and TranTypeId resolved;
--   per account of those rows, the date range of the account's buffer rows is replaced: the SecurityTran rows in
--   it that an earlier import posted (ImportEntry = 1) are deleted, except rows a TaxLot or TaxLotDisposition
--   refers to; rows entered by hand (ImportEntry NULL/0) stay. Each buffer row is then inserted with
--   ImportEntry = 1 unless an identical row (account, security, type, day, quantity, price, option data)
--   is still there, counted row for row;
--   posted buffer rows get ProcessingStatus 'Finalized'.
-- Values: Quantity and Price as magnitudes (TranType.AddOrSubtract gives the direction); for the account's cash
-- security without a quantity, Quantity = |Amount| at Price 1; Fees = Commission + Fees;
-- MarketValue = |Amount| (|Quantity x Price| when there is no amount); Description = the CSV action;
-- options keep securityTicker, StrikePrice and the expiry parsed from the symbol (' -AAPL250117C150').
-- Rows with other statuses (lookups, 'Skipped-CorporateAction', 'Manual-Processing') are not posted.
CREATE OR ALTER PROCEDURE dbo.ReplaceTrans
    @PortfolioId INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    CREATE TABLE #Post (
        RowId          INT IDENTITY(1,1) NOT NULL,
        AccountId      INT               NOT NULL,
        SecurityId     INT               NOT NULL,
        TranTypeId     INT               NOT NULL,
        TranDate       DATETIME2         NOT NULL,
        Quantity       DECIMAL(18,4)     NOT NULL,
        Price          DECIMAL(18,4)     NOT NULL,
        MarketValue    DECIMAL(18,2)     NOT NULL,
        Fees           DECIMAL(18,2)     NULL,
        Description    NVARCHAR(200)     NULL,
        IsOption       BIT               NOT NULL,
        SecurityTicker NVARCHAR(30)      NULL,
        StrikePrice    DECIMAL(18,4)     NULL,
        ExpiryDate     DATE              NULL,
        DupNo          INT               NULL
    );

    CREATE TABLE #Range (
        AccountId INT       NOT NULL PRIMARY KEY,
        FromDate  DATETIME2 NOT NULL,
        ToDate    DATETIME2 NOT NULL
    );

    -- Rows to post.
    INSERT INTO #Post (AccountId, SecurityId, TranTypeId, TranDate, Quantity, Price, MarketValue, Fees,
                       Description, IsOption, SecurityTicker, StrikePrice, ExpiryDate)
    SELECT
        tb.AccountId,
        tb.SecurityId,
        tb.TranTypeId,
        CAST(tb.[Run Date] AS DATETIME2),
        CAST(CASE WHEN ISNULL(tb.Quantity, 0) = 0 AND tb.SecurityId = a.SecurityIdCash
                  THEN ABS(ISNULL(tb.Amount, 0))
                  ELSE ABS(ISNULL(tb.Quantity, 0)) END AS DECIMAL(18,4)),
        CAST(CASE WHEN ISNULL(tb.Quantity, 0) = 0 AND ISNULL(tb.Price, 0) = 0 AND tb.SecurityId = a.SecurityIdCash
                  THEN 1
                  ELSE ABS(ISNULL(tb.Price, 0)) END AS DECIMAL(18,4)),
        CAST(CASE WHEN ISNULL(tb.Amount, 0) <> 0
                  THEN ABS(tb.Amount)
                  ELSE ABS(ISNULL(tb.Quantity, 0) * ISNULL(tb.Price, 0)) END AS DECIMAL(18,2)),
        CASE WHEN tb.Commission IS NULL AND tb.Fees IS NULL THEN NULL
             ELSE CAST(ISNULL(tb.Commission, 0) + ISNULL(tb.Fees, 0) AS DECIMAL(18,2)) END,
        LEFT(COALESCE(NULLIF(LTRIM(RTRIM(tb.Action)), N''), tb.Description), 200),
        ISNULL(tb.isOption, 0),
        CASE WHEN tb.isOption = 1 THEN LEFT(tb.securityTicker, 30) END,
        CASE WHEN tb.isOption = 1 THEN tb.StrikePrice END,
        CASE WHEN tb.isOption = 1 THEN x.Expiry END
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    CROSS APPLY (
        SELECT LTRIM(RTRIM(ISNULL(tb.Symbol, N''))) AS Sym
    ) AS v
    CROSS APPLY (
        SELECT CASE WHEN LEFT(v.Sym, 1) = N'-' THEN LTRIM(SUBSTRING(v.Sym, 2, 50)) ELSE v.Sym END AS Body
    ) AS b
    CROSS APPLY (
        SELECT PATINDEX(N'%[0-9]%', b.Body) AS P
    ) AS p
    CROSS APPLY (
        SELECT CASE WHEN p.P > 1
                    THEN TRY_CONVERT(DATE, N'20' + SUBSTRING(b.Body, p.P, 6), 112) END AS Expiry
    ) AS x
    WHERE tb.ProcessingStatus IN (N'Validated', N'Finalized')
      AND tb.SecurityId IS NOT NULL
      AND tb.TranTypeId IS NOT NULL
      AND EXISTS (SELECT 1 FROM dbo.Security AS s WHERE s.Id = tb.SecurityId)
      AND EXISTS (SELECT 1 FROM dbo.TranType AS t WHERE t.Id = tb.TranTypeId)
    ORDER BY tb.AccountId, tb.[Run Date];

    IF NOT EXISTS (SELECT 1 FROM #Post)
        RETURN;

    -- Number identical rows so that each one is matched once.
    UPDATE p
    SET DupNo = n.DupNo
    FROM #Post AS p
    INNER JOIN (
        SELECT RowId,
               ROW_NUMBER() OVER (
                   PARTITION BY AccountId, SecurityId, TranTypeId, CAST(TranDate AS DATE), Quantity, Price,
                                IsOption, StrikePrice, ExpiryDate
                   ORDER BY RowId) AS DupNo
        FROM #Post
    ) AS n
        ON n.RowId = p.RowId;

    -- Date range per account: all buffer rows of that account.
    INSERT INTO #Range (AccountId, FromDate, ToDate)
    SELECT tb.AccountId,
           CAST(CAST(MIN(tb.[Run Date]) AS DATE) AS DATETIME2),
           DATEADD(DAY, 1, CAST(CAST(MAX(tb.[Run Date]) AS DATE) AS DATETIME2))
    FROM dbo.TranBuffer AS tb
    WHERE tb.AccountId IN (SELECT AccountId FROM #Post)
    GROUP BY tb.AccountId;

    BEGIN TRANSACTION;

    DELETE st
    FROM dbo.SecurityTran AS st
    INNER JOIN #Range AS r
        ON r.AccountId = st.AccountId
       AND st.TranDate >= r.FromDate
       AND st.TranDate <  r.ToDate
    WHERE st.ImportEntry = 1
      AND NOT EXISTS (SELECT 1 FROM dbo.TaxLot AS tl WHERE tl.SecurityTranId = st.Id)
      AND NOT EXISTS (SELECT 1 FROM dbo.TaxLotDisposition AS d WHERE d.SecurityTranId = st.Id);

    INSERT INTO dbo.SecurityTran (
        AccountId, SecurityId, TranTypeId, TranDate, Quantity, Price, Fees, MarketValue,
        Description, IsOption, SecurityTicker, StrikePrice, ExpiryDate, SecurityPrice, ImportEntry
    )
    SELECT
        p.AccountId, p.SecurityId, p.TranTypeId, p.TranDate, p.Quantity, p.Price, p.Fees, p.MarketValue,
        p.Description, p.IsOption, p.SecurityTicker, p.StrikePrice, p.ExpiryDate, NULL, 1
    FROM #Post AS p
    WHERE p.DupNo > (
        SELECT COUNT(*)
        FROM dbo.SecurityTran AS st
        WHERE st.AccountId  = p.AccountId
          AND st.SecurityId = p.SecurityId
          AND st.TranTypeId = p.TranTypeId
          AND st.TranDate  >= CAST(CAST(p.TranDate AS DATE) AS DATETIME2)
          AND st.TranDate  <  DATEADD(DAY, 1, CAST(CAST(p.TranDate AS DATE) AS DATETIME2))
          AND st.Quantity   = p.Quantity
          AND st.Price      = p.Price
          AND st.IsOption   = p.IsOption
          AND (st.StrikePrice = p.StrikePrice OR (st.StrikePrice IS NULL AND p.StrikePrice IS NULL))
          AND (st.ExpiryDate  = p.ExpiryDate  OR (st.ExpiryDate  IS NULL AND p.ExpiryDate  IS NULL)))
    ORDER BY p.RowId;

    UPDATE tb
    SET ProcessingStatus = N'Finalized',
        ProcessingNote   = N'Posted to SecurityTran'
    FROM dbo.TranBuffer AS tb
    INNER JOIN dbo.Account AS a
        ON a.Id = tb.AccountId
       AND a.PortfolioId = @PortfolioId
    WHERE tb.ProcessingStatus IN (N'Validated', N'Finalized')
      AND tb.SecurityId IS NOT NULL
      AND tb.TranTypeId IS NOT NULL
      AND EXISTS (SELECT 1 FROM dbo.Security AS s WHERE s.Id = tb.SecurityId)
      AND EXISTS (SELECT 1 FROM dbo.TranType AS t WHERE t.Id = tb.TranTypeId);

    COMMIT TRANSACTION;
END
