-- Journal types: Ids 1-3 are literals in PayTranController; "Dividend" is looked up by DividendTranController.
SET IDENTITY_INSERT dbo.FinTranType ON;

INSERT INTO dbo.FinTranType (Id, Description)
SELECT v.Id, v.Description
FROM (VALUES (1, N'Income'), (2, N'Expense'), (3, N'Transfer'), (4, N'Dividend')) AS v (Id, Description)
WHERE NOT EXISTS (SELECT 1 FROM dbo.FinTranType f WHERE f.Id = v.Id);

SET IDENTITY_INSERT dbo.FinTranType OFF;
