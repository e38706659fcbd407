using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

/// <summary>
/// Tracks disposition details for tax lots when securities are sold
/// </summary>
[Table("TaxLotDisposition")]
public class TaxLotDisposition
{
    /// <summary>
    /// Unique identifier for the disposition record
    /// </summary>
    public int Id { get; set; }
    
    /// <summary>
    /// Foreign key to the TaxLot being disposed
    /// </summary>
    public int TaxLotId { get; set; }
    
    /// <summary>
    /// Foreign key to the SecurityTran that triggered this disposition
    /// </summary>
    public int SecurityTranId { get; set; }
    
    /// <summary>
    /// Type of disposition (Sale, Return of Capital, ISO Exercise, etc.)
    /// </summary>
    [Required]
    [StringLength(30)]
    public string DispositionType { get; set; } = "Sale";
    
    /// <summary>
    /// Date the disposition occurred
    /// </summary>
    public DateTime DispositionDate { get; set; }
    
    /// <summary>
    /// Quantity of shares disposed from this tax lot
    /// </summary>
    public decimal Quantity { get; set; }
    
    /// <summary>
    /// Price per share at disposition (sale price)
    /// </summary>
    public decimal Price { get; set; }
    
    /// <summary>
    /// Total proceeds from disposition (Quantity * Price - fees)
    /// </summary>
    public decimal Proceeds { get; set; }
    
    /// <summary>
    /// Realized gain/loss from this disposition
    /// </summary>
    public decimal GainLoss { get; set; }
    
    /// <summary>
    /// Cost basis of the quantity disposed (Quantity * CostBasisPerShare)
    /// </summary>
    public decimal CostBasis { get; set; }
    
    /// <summary>
    /// Holding period in days from acquisition to disposition
    /// </summary>
    public int HoldingPeriod { get; set; }
    
    /// <summary>
    /// Classification of gain/loss (Short-Term or Long-Term)
    /// </summary>
    [Required]
    [StringLength(20)]
    public string GainLossType { get; set; } = "Short-Term";
    
    /// <summary>
    /// Optional notes about the disposition
    /// </summary>
    [StringLength(255)]
    public string? Notes { get; set; }
    
    /// <summary>
    /// Record creation timestamp
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    // Navigation properties
    public virtual TaxLot TaxLot { get; set; } = null!;
    /// <summary>
    /// SecurityTranId is a non-nullable int, so each disposition has to refer to an existing
    /// SecurityTran, and the same holds for TaxLot. The null! initializers only suppress the
    /// nullable-reference warning. Both navigations stay null on a new instance until code sets
    /// them or EF Core loads them, so read them only after an Include or an explicit load.
    /// </summary>
    public virtual SecurityTran SecurityTran { get; set; } = null!;
}
