/*
 * One expense line on a PayTran, tied to a PayMasterExpenseCategory, with an amount stored at two
 * decimal places. The NotMapped fields describe the category and its tax treatment and are not
 * stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("PayTranExpense")]
    public class PayTranExpense
    {
        public int Id { get; set; }
        [Required]
        public int PayTranId { get; set; }
        [Required]
        public int PayMasterExpenseCategoryId { get; set; }
        /// <summary>
        /// The Required attribute has little effect on a non-nullable decimal, since it always has
        /// a value and defaults to 0.00.
        /// </summary>
        [Required]
        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; } = 0.00m;

        // Navigation properties
        public virtual PayTran PayTran { get; set; }
        public virtual PayMasterExpenseCategory PayMasterExpenseCategory { get; set; }
        
        // For GET response only - populated by joining with PayMasterExpenseCategory and FinCatg
        [NotMapped]
        public string? ExpenseCategoryDescription { get; set; }
        [NotMapped]
        public string? CategoryType { get; set; }
        /// <summary>
        /// These two flags are independent booleans that both default to false, so a row can have
        /// neither set or both set.
        /// </summary>
        [NotMapped]
        public bool IsPreTax { get; set; }
        [NotMapped]
        public bool IsPostTax { get; set; }
        [NotMapped]
        public string? FinCatgDescription { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
