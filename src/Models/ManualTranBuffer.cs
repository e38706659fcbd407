/*
 * Entity classes for staging manually entered transaction rows, plus two result shapes for
 * missing-price queries. ManualTranBuffer keeps each imported row's raw columns, nullable almost
 * everywhere, next to resolved ids (AccountId, SecurityId, TranTypeId), a processing status and
 * note, and ingestion tracking fields. MissingMonthEndPrice holds one security and one date per
 * row. MissingPricesReport holds one security per row, with ten year columns, a total and a
 * status.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace portBE.Models {
    [Table("ManualTranBuffer")]
    public class ManualTranBuffer {
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// The table's column names contain spaces, so each such property needs a Column attribute
        /// for Entity Framework to map it; without it the mapper would look for a column named
        /// RunDate.
        /// </summary>
        [Column("Run Date")]
        public DateTime RunDate { get; set; }
        
        public string? Account { get; set; }
        
        public string? Action { get; set; }
        
        public string? Symbol { get; set; }
        
        public string? Description { get; set; }
        
        public string? Type { get; set; }
        
        [Column("Exchange Quantity")]
        public decimal? ExchangeQuantity { get; set; }
        
        [Column("Exchange Currency")]
        public string? ExchangeCurrency { get; set; }
        
        public decimal? Quantity { get; set; }
        
        public string? Currency { get; set; }
        
        public decimal? Price { get; set; }
        
        [Column("Exchange Rate")]
        public decimal? ExchangeRate { get; set; }
        
        public decimal? Commission { get; set; }
        
        public decimal? Fees { get; set; }
        
        [Column("Accrued Interest")]
        public decimal? AccruedInterest { get; set; }
        
        public decimal? Amount { get; set; }
        
        [Column("Settlement Date")]
        public DateTime? SettlementDate { get; set; }
        
        // Additional database fields
        public int? AccountId { get; set; }
        
        public int? SecurityId { get; set; }
        
        public int? TranTypeId { get; set; }
        
        [Column("isOption")]
        public bool? IsOption { get; set; }
        
        [Column("securityTicker")]
        public string? SecurityTicker { get; set; }
        
        public decimal? StrikePrice { get; set; }
        
        [Column("optiontype")]
        public string? OptionType { get; set; }
        
        public string? ProcessingStatus { get; set; }
        
        public string? ProcessingNote { get; set; }

        // --- Ingestion tracking ---
        [Required]
        public bool Entered { get; set; } = false;

        /// <summary>
        /// Values over 64 characters fail MaxLength validation.
        /// </summary>
        [MaxLength(64)]
        public string? FileHash { get; set; }

        /// <summary>
        /// The default uses local time, while the pay models stamp their dates with
        /// DateTime.UtcNow, so comparing dates across these tables needs a conversion.
        /// </summary>
        [Required]
        public DateTime ImportDate { get; set; } = DateTime.Now;
    }

    // Result of the stored procedure
    public class MissingMonthEndPrice {
        /// <summary>
        /// SecurityId is non-nullable here, so a result row without a security id cannot be
        /// materialised into this type.
        /// </summary>
        public int SecurityId { get; set; }
        [StringLength(30)]
        public string? Symbol { get; set; }
        [StringLength(100)]
        public string? Description { get; set; }
        public DateTime MissingMonthEndDate { get; set; }
    }

    public class MissingPricesReport {
        public int SecurityId { get; set; }
        [StringLength(30)]
        public string? Symbol { get; set; }
        [StringLength(100)]
        public string? Description { get; set; }
        /// <summary>
        /// Each YearNLabel pairs with the YearNCount of the same N. For example, Year1Label 2023
        /// and Year1Count 4 read as four missing prices in 2023. The pairing holds only by matching
        /// index, since nothing in the class links the two.
        /// </summary>
        public int Year1Label { get; set; }
        public int Year2Label { get; set; }
        public int Year3Label { get; set; }
        public int Year4Label { get; set; }
        public int Year5Label { get; set; }
        public int Year6Label { get; set; }
        public int Year7Label { get; set; }
        public int Year8Label { get; set; }
        public int Year9Label { get; set; }
        public int Year10Label { get; set; }
        public int Year1Count { get; set; }
        public int Year2Count { get; set; }
        public int Year3Count { get; set; }
        public int Year4Count { get; set; }
        public int Year5Count { get; set; }
        public int Year6Count { get; set; }
        public int Year7Count { get; set; }
        public int Year8Count { get; set; }
        public int Year9Count { get; set; }
        public int Year10Count { get; set; }
        /// <summary>
        /// Nothing here computes TotalCount from the ten counts; it is filled in whatever way the
        /// query fills it.
        /// </summary>
        public int TotalCount { get; set; }
        [StringLength(20)]
        public string? Status { get; set; }
    }
}
