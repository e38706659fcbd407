-- usp_UpdateSecurityTran
-- Replaces the columns of SecurityTran row @Id with the given values.
-- @ExpiryDate arrives as midnight of the expiry day and is stored as a date.
CREATE OR ALTER PROCEDURE dbo.usp_UpdateSecurityTran
    @Id             INT,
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
    @SecurityPrice  DECIMAL(18,4) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.SecurityTran
    SET AccountId      = @AccountId,
        SecurityId     = @SecurityId,
        TranTypeId     = @TranTypeId,
        TranDate       = @TranDate,
        Quantity       = @Quantity,
        Price          = @Price,
        Fees           = @Fees,
        MarketValue    = @MarketValue,
        [Description]  = @Description,
        IsOption       = ISNULL(@isOption, 0),
        SecurityTicker = @SecurityTicker,
        StrikePrice    = @StrikePrice,
        ExpiryDate     = CAST(@ExpiryDate AS DATE),
        SecurityPrice  = @SecurityPrice
    WHERE Id = @Id;
END
