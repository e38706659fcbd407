namespace portBE.Models;

/// <summary>
/// Tax lot validation status for a specific account and security combination
/// </summary>
public class TaxLotValidationStatusDto
{
    /// <summary>
    /// Account ID
    /// </summary>
    public int AccountId { get; set; }
    
    /// <summary>
    /// Security ID
    /// </summary>
    public int SecurityId { get; set; }
    
    /// <summary>
    /// Account name for display purposes
    /// </summary>
    public string AccountName { get; set; } = string.Empty;
    
    /// <summary>
    /// Security symbol for display purposes
    /// </summary>
    public string SecuritySymbol { get; set; } = string.Empty;
    
    /// <summary>
    /// Current position quantity (from SecurityLot)
    /// </summary>
    public decimal PositionQuantity { get; set; }
    
    /// <summary>
    /// Total quantity from all tax lots (placeholder + detailed)
    /// </summary>
    public decimal TotalTaxLotQuantity { get; set; }
    
    /// <summary>
    /// Quantity in placeholder lots (unresolved imports)
    /// </summary>
    public decimal PlaceholderQuantity { get; set; }
    
    /// <summary>
    /// Quantity in detailed lots (resolved with cost basis)
    /// </summary>
    public decimal DetailedQuantity { get; set; }
    
    /// <summary>
    /// Validation status: "Complete", "Unbalanced", "Missing", "NoPosition"
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
