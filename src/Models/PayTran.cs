/*
 * One pay event under a PayMaster, storing gross, net, 401K and per-account net amounts, with its
 * line-item expenses in PayTranExpenses. The create and update request types carry the amounts a
 * client supplies, plus an optional expense list. They have no per-account net amounts, no
 * timestamps and no Id. PayMasterDescription is not stored; it is filled only for reads.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("PayTran")]
    public class PayTran
    {
        public int Id { get; set; }
        [Required]
        public int PayMasterId { get; set; }
        [Required]
        public DateTime PayDate { get; set; }
        /// <summary>
        /// Year is stored in addition to PayDate, and nothing here keeps the two consistent, so a
        /// PayDate in January could be saved with the previous Year.
        /// </summary>
        [Required]
        public int Year { get; set; }
        /// <summary>
        /// decimal(18, 2) keeps two decimal places in the column, so the database rounds a value
        /// such as 1234.567 to two places when it stores it.
        /// </summary>
        [Required]
        [Column(TypeName = "decimal(18, 2)")]
        public decimal GrossAmount { get; set; } = 0.00m;
        [Required]
        [Column(TypeName = "decimal(18, 2)")]
        public decimal NetAmount { get; set; } = 0.00m;
        /// <summary>
        /// These amounts are nullable but default to 0.00, so they are null only when something
        /// sets them to null explicitly.
        /// </summary>
        [Column(TypeName = "decimal(18, 2)")]
        public decimal? Retirement401KAmount { get; set; } = 0.00m;
        [Column(TypeName = "decimal(18, 2)")]
        public decimal? NetPayAccount1Amount { get; set; } = 0.00m;
        [Column(TypeName = "decimal(18, 2)")]
        public decimal? NetPayAccount2Amount { get; set; } = 0.00m;
        [Column(TypeName = "decimal(18, 2)")]
        public decimal? NetPayAccount3Amount { get; set; } = 0.00m;
        [StringLength(500)]
        public string? Description { get; set; }

        // Navigation properties
        public virtual PayMaster PayMaster { get; set; }
        public virtual ICollection<PayTranExpense> PayTranExpenses { get; set; }
        
        // For GET response only - populated by joining with PayMaster
        [NotMapped]
        public string? PayMasterDescription { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    // Request models for API
    public class PayTranCreateRequest
    {
        [Required]
        public int PayMasterId { get; set; }
        [Required]
        public DateTime PayDate { get; set; }
        [Required]
        public int Year { get; set; }
        [Required]
        public decimal GrossAmount { get; set; }
        [Required]
        public decimal NetAmount { get; set; }
        /// <summary>
        /// Unlike the entity's 0.00 default, this field has no default, so an omitted value arrives
        /// as null.
        /// </summary>
        public decimal? Retirement401KAmount { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Null and an empty list both mean that the request carries no expenses.
        /// </summary>
        public List<PayTranExpenseRequest>? Expenses { get; set; }
    }

    /// <summary>
    /// The update request adds no fields, so the row to update has to be identified outside the
    /// request body.
    /// </summary>
    public class PayTranUpdateRequest : PayTranCreateRequest
    {
        // Inherits all properties from PayTranCreateRequest
    }

    public class PayTranExpenseRequest
    {
        [Required]
        public int PayMasterExpenseCategoryId { get; set; }
        [Required]
        public decimal Amount { get; set; }
        public string? Description { get; set; }
    }
}
