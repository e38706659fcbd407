/*
 * The payroll setup for one portfolio. It names a gross pay account, up to three net pay accounts
 * with their percentage splits, an optional 401K account, and a set of expense categories. Through
 * the navigation properties, Entity Framework can load the related Portfolio and Account rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("PayMaster")]
    public class PayMaster
    {
        public int Id { get; set; }
        [Required]
        public int PortfolioId { get; set; }
        [Required]
        [StringLength(100)]
        public string Description { get; set; } = string.Empty;
        public bool Active { get; set; } = true;
        [Required]
        public int GrossPayAccountId { get; set; }
        [Required]
        public int NetPayAccount1Id { get; set; }
        /// <summary>
        /// Only the first net pay account is required; accounts 2 and 3 and the 401K account may be
        /// null.
        /// </summary>
        public int? NetPayAccount2Id { get; set; }
        public int? NetPayAccount3Id { get; set; }
        public int? Retirement401KAccountId { get; set; }
        /// <summary>
        /// The defaults send 100% of net pay to account 1 and 0% to accounts 2 and 3. Range only
        /// checks that each value lies between 0 and 100, so a split such as 60/30/20 still passes.
        /// Nothing in this class requires the three to add up to 100.
        /// </summary>
        [Required]
        [Range(0, 100)]
        public decimal NetPayAccount1Percentage { get; set; } = 100.00m;
        [Required]
        [Range(0, 100)]
        public decimal NetPayAccount2Percentage { get; set; } = 0.00m;
        [Required]
        [Range(0, 100)]
        public decimal NetPayAccount3Percentage { get; set; } = 0.00m;

        // Navigation properties
        public virtual Portfolio Portfolio { get; set; }
        public virtual Account GrossPayAccount { get; set; }
        public virtual Account NetPayAccount1 { get; set; }
        public virtual Account NetPayAccount2 { get; set; }
        public virtual Account NetPayAccount3 { get; set; }
        public virtual Account Retirement401KAccount { get; set; }
        public virtual ICollection<PayMasterExpenseCategory> ExpenseCategories { get; set; }

        /// <summary>
        /// Both timestamps are set to UtcNow when the object is constructed; nothing in this class
        /// refreshes UpdatedAt on a change.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
