/*
 * Maps the PayMasterExpenseCategory table, linking a pay master to a finance category with pre-tax
 * and post-tax flags and a sort order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("PayMasterExpenseCategory")]
    public class PayMasterExpenseCategory
    {
        [Key]
        public int Id { get; set; }

        public int PayMasterId { get; set; }

        public int FinCatgId { get; set; }

        [StringLength(100)]
        public string Description { get; set; } = string.Empty;

        [StringLength(30)]
        public string CategoryType { get; set; } = string.Empty;

        public bool IsPreTax { get; set; }

        public bool IsPostTax { get; set; }

        /// <summary>
        /// A new instance starts active, and both timestamps start at the UTC time of construction.
        /// These are not the time of saving.
        /// </summary>
        public bool Active { get; set; } = true;

        public int SortOrder { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Navigation properties to the PayMaster and FinCatg rows named by PayMasterId and
        /// FinCatgId.
        /// </summary>
        public virtual PayMaster PayMaster { get; set; }
        public virtual FinCatg FinCatg { get; set; }
    }
