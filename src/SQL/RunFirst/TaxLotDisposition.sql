-- TaxLotDisposition: one row per part of a tax lot given up by a sale (SecurityTranId = the sell transaction).
-- EnsureCreated builds it from the model on an empty database; this creates it, as the model does, on a database
-- that already existed without it. Written by usp_InsertTaxLotDisposition and the tax lot sell procedures.
IF OBJECT_ID(N'dbo.TaxLotDisposition', N'U') IS NULL
   AND OBJECT_ID(N'dbo.TaxLot', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.SecurityTran', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.TaxLotDisposition (
        Id int NOT NULL IDENTITY(1, 1),
        TaxLotId int NOT NULL,
        SecurityTranId int NOT NULL,
        DispositionType nvarchar(30) NOT NULL,
        DispositionDate datetime2 NOT NULL,
        Quantity decimal(18, 2) NOT NULL,
        Price decimal(18, 2) NOT NULL,
        Proceeds decimal(18, 2) NOT NULL,
        GainLoss decimal(18, 2) NOT NULL,
        CostBasis decimal(18, 2) NOT NULL,
        HoldingPeriod int NOT NULL,
        GainLossType nvarchar(20) NOT NULL,
        Notes nvarchar(255) NULL,
        CreatedAt datetime2 NOT NULL,
        CONSTRAINT PK_TaxLotDisposition PRIMARY KEY (Id),
        CONSTRAINT FK_TaxLotDisposition_SecurityTran_SecurityTranId FOREIGN KEY (SecurityTranId) REFERENCES dbo.SecurityTran (Id),
        CONSTRAINT FK_TaxLotDisposition_TaxLot_TaxLotId FOREIGN KEY (TaxLotId) REFERENCES dbo.TaxLot (Id)
    );

    CREATE INDEX IX_TaxLotDisposition_SecurityTranId ON dbo.TaxLotDisposition (SecurityTranId);
    CREATE INDEX IX_TaxLotDisposition_TaxLotId ON dbo.TaxLotDisposition (TaxLotId);
END
