-- usp_InsertSecurityTran
-- Inserts one SecurityTran row and returns its Id in @Id.
-- @ExpiryDate arrives as midnight of the expiry day and is stored as a date.
CREATE OR ALTER PROCEDURE dbo.usp_InsertSecurityTran
    @AccountId      INT,
    @SecurityId     INT,
    @TranTypeId     INT,
    @TranDate       DATETIME,
    @Quantity       DECIMAL(18,4),
    @Price          DECIMAL(18,4),
    @Fees           DECIMAL(18,2) = NULL,
    @MarketValue    DECIMAL(18,2),
    @Description    NVARCHAR(200) = NULL,
    @isOption       BIT = 0,
    @SecurityTicker NVARCHAR(30) = NULL,
    @StrikePrice    DECIMAL(18,4) = NULL,
    @ExpiryDate     DATETIME = NULL,
    @SecurityPrice  DECIMAL(18,4) = NULL,
    @Id             INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.SecurityTran (
        AccountId, SecurityId, TranTypeId, TranDate, Quantity, Price, Fees, MarketValue,
        [Description], IsOption, SecurityTicker, StrikePrice, ExpiryDate, SecurityPrice
    )
    VALUES (
        @AccountId, @SecurityId, @TranTypeId, @TranDate, @Quantity, @Price, @Fees, @MarketValue,
        @Description, ISNULL(@isOption, 0), @SecurityTicker, @StrikePrice, CAST(@ExpiryDate AS DATE), @SecurityPrice
    );

    SET @Id = CAST(SCOPE_IDENTITY() AS INT);
END
