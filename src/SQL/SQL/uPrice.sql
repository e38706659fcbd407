-- uPrice
-- Sets dbo.Security.Price to @Price for the security whose Symbol is @Symbol.
-- @Description (the security's description) is accepted as sent by the caller and not stored.
CREATE OR ALTER PROCEDURE dbo.uPrice
    @Symbol      NVARCHAR(120),
    @Description NVARCHAR(400),
    @Price       DECIMAL(18, 5)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.Security
    SET Price = @Price
    WHERE Symbol = @Symbol;
END
