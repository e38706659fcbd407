/*
 * Maps the TaxLot table: a quantity of a security acquired in an account at a price, with what
 * remains of it and its cost adjustments. Each lot may point to the SecurityTran that opened it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("TaxLot")]
    public class TaxLot
    {
        [Key]
        public int Id { get; set; }

        public int AccountId { get; set; }

        public int SecurityId { get; set; }

        // Placeholder and opening-balance lots have no transaction
        public int? SecurityTranId { get; set; }

        public DateTime TradeDate { get; set; }

        [Column(TypeName = "decimal(18, 4)")]
        public decimal Quantity { get; set; }

        [Column(TypeName = "decimal(18, 4)")]
        public decimal Price { get; set; }

        /// <summary>
        /// Amount keeps two decimal places while Quantity and Price keep four.
        /// </summary>
        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; }

        /// <summary>
        /// RemainingQuantity is a separate column from Quantity, so the amount first acquired is
        /// kept.
        /// </summary>
        [Column(TypeName = "decimal(18, 4)")]
        public decimal RemainingQuantity { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal? AdjustedCostBasis { get; set; }

        // Open, Partial, Closed or Placeholder
        [Required]
        [StringLength(20)]
        public string Status { get; set; } = "Open";

        [StringLength(30)]
        public string AcquisitionMethod { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal? WashSaleAdjustment { get; set; }

        /// <summary>
        /// CreatedAt defaults to the UTC time of construction. UpdatedAt stays null until something
        /// sets it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// AccountName and SecuritySymbol have no NotMapped attribute, unlike the display fields on
        /// FinTranFast.
        /// </summary>
        public string AccountName { get; set; }

        public string SecuritySymbol { get; set; }

        /// <summary>
        /// Navigation properties to the rows named by AccountId, SecurityId and SecurityTranId.
        /// SecurityTran is absent when SecurityTranId is null.
        /// </summary>
        public virtual Account Account { get; set; }
        public virtual Security Security { get; set; }
        public virtual SecurityTran SecurityTran { get; set; }
    }
