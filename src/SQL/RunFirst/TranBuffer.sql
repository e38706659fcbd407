-- Staging table for the brokerage history CSV import (TranImportController, transactions-imports.md section 5).
-- Column names with spaces as TranBuffer.cs and the raw SQL in TranImportController select them.
-- Filled by insertTranBuffer, resolved by PreprocessTranBuffer, posted by ReplaceTrans, emptied by ClearTranBuffer.
IF OBJECT_ID(N'dbo.TranBuffer', N'U') IS NULL
    CREATE TABLE dbo.TranBuffer (
        [Run Date]          DATETIME       NOT NULL,
        Account             NVARCHAR(100)  NULL,
        Action              NVARCHAR(500)  NULL,
        Symbol              NVARCHAR(50)   NULL,
        Description         NVARCHAR(255)  NULL,
        Type                NVARCHAR(50)   NULL,
        [Exchange Quantity] DECIMAL(18,4)  NULL,
        [Exchange Currency] NVARCHAR(10)   NULL,
        Quantity            DECIMAL(18,4)  NULL,
        Currency            NVARCHAR(10)   NULL,
        Price               DECIMAL(18,4)  NULL,
        [Exchange Rate]     DECIMAL(18,6)  NULL,
        Commission          DECIMAL(18,2)  NULL,
        Fees                DECIMAL(18,2)  NULL,
        [Accrued Interest]  DECIMAL(18,2)  NULL,
        Amount              DECIMAL(18,2)  NULL,
        [Settlement Date]   DATETIME       NULL,
        AccountId           INT            NULL,
        SecurityId          INT            NULL,
        TranTypeId          INT            NULL,
        isOption            BIT            NULL,
        securityTicker      NVARCHAR(30)   NULL,
        StrikePrice         DECIMAL(18,4)  NULL,
        ProcessingStatus    NVARCHAR(50)   NULL,
        ProcessingNote      NVARCHAR(500)  NULL
    );
