/*
 * Maps the SecurityTran table: a buy, sell or other transaction of a security in an account, with
 * optional option fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("SecurityTran")]
    public class SecurityTran
    {
        [Key]
        public int Id { get; set; }

        public int AccountId { get; set; }

        public int SecurityId { get; set; }

        public int TranTypeId { get; set; }

        public DateTime TranDate { get; set; }

        /// <summary>
        /// Quantity and Price keep four decimal places, and MarketValue and Fees keep two.
        /// </summary>
        [Column(TypeName = "decimal(18, 4)")]
        public decimal Quantity { get; set; }

        [Column(TypeName = "decimal(18, 4)")]
        public decimal Price { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal MarketValue { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal? Fees { get; set; }

        [StringLength(200)]
        public string Description { get; set; }

        /// <summary>
        /// StrikePrice, ExpiryDate and SecurityPrice are nullable, so non-option rows can leave
        /// them empty.
        /// </summary>
        public bool IsOption { get; set; }

        [StringLength(30)]
        public string SecurityTicker { get; set; }

        [Column(TypeName = "decimal(18, 4)")]
        public decimal? StrikePrice { get; set; }

        /// <summary>
        /// Stored as a date column and held as DateOnly, so it carries no time of day.
        /// </summary>
        [Column(TypeName = "date")]
        public DateOnly? ExpiryDate { get; set; }

        [Column(TypeName = "decimal(18, 4)")]
        public decimal? SecurityPrice { get; set; }
    }
