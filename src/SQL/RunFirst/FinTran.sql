-- FinTran.PayTranId: the PayTran a journal row was generated for (usp_InsertFinTran); PayTranController
-- deletes a pay transaction's rows by it. The EF model does not map it, so EnsureCreated leaves it out.
IF COL_LENGTH('dbo.FinTran', 'PayTranId') IS NULL
    ALTER TABLE dbo.FinTran ADD PayTranId INT NULL;
