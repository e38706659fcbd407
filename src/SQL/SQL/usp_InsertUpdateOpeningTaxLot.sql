-- usp_InsertUpdateOpeningTaxLot: upsert of an opening tax lot keyed on @Id.
-- @Id NULL (or no row with that Id): inserts a new row and sets @Id to its Id; otherwise updates row @Id.
-- @Status NULL is stored as 'Open'.
CREATE OR ALTER PROCEDURE dbo.usp_InsertUpdateOpeningTaxLot
    @Id int = NULL OUTPUT,
    @AccountId int,
    @SecurityId int,
    @OpeningQuantity decimal(18, 4),
    @OpeningCostBasis decimal(18, 2),
    @OpeningDate datetime,
    @Status nvarchar(20) = N'Open'
AS
BEGIN
    SET NOCOUNT ON;

    IF @Id IS NOT NULL AND EXISTS (SELECT 1 FROM dbo.OpeningTaxLot WHERE Id = @Id)
    BEGIN
        UPDATE dbo.OpeningTaxLot
        SET AccountId = @AccountId,
            SecurityId = @SecurityId,
            OpeningDate = @OpeningDate,
            OpeningQuantity = @OpeningQuantity,
            OpeningCostBasis = @OpeningCostBasis,
            Status = ISNULL(@Status, N'Open')
        WHERE Id = @Id;
    END
    ELSE
    BEGIN
        INSERT INTO dbo.OpeningTaxLot
            (AccountId, SecurityId, OpeningDate, OpeningQuantity, OpeningCostBasis, Status)
        VALUES
            (@AccountId, @SecurityId, @OpeningDate, @OpeningQuantity, @OpeningCostBasis, ISNULL(@Status, N'Open'));

        SET @Id = CAST(SCOPE_IDENTITY() AS int);
    END
END
