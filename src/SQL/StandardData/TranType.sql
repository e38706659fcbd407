-- Transaction types named by mnemonic in the code and the procedures.
-- AddOrSubtract is from the asset's side: 'add' raises the security's quantity, 'subtract' lowers it.
INSERT INTO dbo.TranType (Mnemonic, Description, isOption, forSecurity, feeSign, AddOrSubtract, DefaultFinCatgDescription)
SELECT v.Mnemonic, v.Description, v.isOption, v.forSecurity, v.feeSign, v.AddOrSubtract, v.DefaultFinCatgDescription
FROM (VALUES
    ('B',  N'Buy',                 0, 1, -1, N'add',      NULL),
    ('S',  N'Sell',                0, 1, -1, N'subtract', NULL),
    ('DI', N'Dividend Reinvest',   0, 1,  0, N'add',      NULL),
    ('DV', N'Dividend',            0, 1,  0, N'add',      N'Dividend'),
    ('IN', N'Interest',            0, 0,  0, N'add',      N'Interest'),
    ('BO', N'Buy to Open',         1, 1, -1, N'add',      NULL),
    ('SO', N'Sell to Open',        1, 1, -1, N'subtract', NULL),
    ('BC', N'Buy to Close',        1, 1, -1, N'add',      NULL),
    ('SC', N'Sell to Close',       1, 1, -1, N'subtract', NULL),
    ('EX', N'Option Expired',      1, 1,  0, N'add',      NULL),
    ('AS', N'Option Assigned',     1, 1,  0, N'add',      NULL),
    ('DP', N'Deposit',             0, 0,  0, N'add',      NULL),
    ('WD', N'Withdrawal',          0, 0,  0, N'subtract', NULL),
    ('FE', N'Fee',                 0, 0, -1, N'subtract', N'Fees')
) AS v (Mnemonic, Description, isOption, forSecurity, feeSign, AddOrSubtract, DefaultFinCatgDescription)
WHERE NOT EXISTS (SELECT 1 FROM dbo.TranType t WHERE t.Mnemonic = v.Mnemonic);
