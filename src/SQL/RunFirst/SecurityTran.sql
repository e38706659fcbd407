-- SecurityTran.ImportEntry: 1 marks rows posted by ReplaceTrans (brokerage history import); NULL/0 = entered by hand.
-- ReplaceTrans replaces only ImportEntry = 1 rows; the procedures that list transactions expose it (transactions-imports.md).
-- The EF model does not map it, so EnsureCreated leaves it out.
IF COL_LENGTH('dbo.SecurityTran', 'ImportEntry') IS NULL
    ALTER TABLE dbo.SecurityTran ADD ImportEntry BIT NULL;
