using portBE.Models;
using System;

namespace portBE.Models
{
    /// <summary>
    /// Staging row for one imported transaction. The first block carries the source columns as
    /// read. The staging block gathers resolved ids and status while ProcessingStatus moves the row
    /// through lookups and validation.
    /// </summary>
    public class TranBuffer
    {
        // === ORIGINAL FIELDS ===
        public DateTime RunDate { get; set; }
        /// <summary>
        /// Account and Symbol are the text keys from the file. AccountId and SecurityId can stand
        /// in for them when looking up rows.
        /// </summary>
        public string Account { get; set; }
        public string Action { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public decimal? ExchangeQuantity { get; set; }
        public string ExchangeCurrency { get; set; }
        public decimal? Quantity { get; set; }
        public string Currency { get; set; }
        public decimal? Price { get; set; }
        public decimal? ExchangeRate { get; set; }
        public decimal? Commission { get; set; }
        public decimal? Fees { get; set; }
        public decimal? AccruedInterest { get; set; }
        /// <summary>
        /// Amounts, price and charges are nullable, so a value missing in the source stays null
        /// rather than zero.
        /// </summary>
        public decimal? Amount { get; set; }
        /// <summary>
        /// RunDate is not nullable and reads as DateTime.MinValue if it is never set.
        /// SettlementDate stays null.
        /// </summary>
        public DateTime? SettlementDate { get; set; }

        // === STAGING FIELDS ===
        
        /// <summary>
        /// Account identifier from source system
        /// Used as alternative to Account field for database lookup
        /// </summary>
        public int? AccountId { get; set; }
        
        /// <summary>
        /// Security identifier from source system  
        /// Used as alternative to Symbol field for database lookup
        /// </summary>
        public int? SecurityId { get; set; }
        
        /// <summary>
        /// Transaction type identifier from source system
        /// </summary>
        public int? TranTypeId { get; set; }
        
        /// <summary>
        /// Flag indicating if this is an options transaction
        /// When true, SecurityTicker and StrikePrice are used to resolve the options security
        /// </summary>
        public bool? IsOption { get; set; }
        
        /// <summary>
        /// Security ticker identifier for options transactions
        /// Combined with StrikePrice and Symbol to resolve options securities
        /// </summary>
        public string SecurityTicker { get; set; }
        
        /// <summary>
        /// Strike price for options transactions
        /// Combined with SecurityTicker and Symbol to resolve options securities
        /// </summary>
        public decimal? StrikePrice { get; set; }
        
        /// <summary>
        /// Processing status for import targeting
        /// Values: 'Pending', 'Processing', 'Completed', 'Error', 'LookupAccount', 'LookupSecurity', 'LookupOptions', 'LookupTranType', 'Validated', 'Finalized', 'Processing-LegMatch'
        /// </summary>
        public string ProcessingStatus { get; set; }
        
        /// <summary>
        /// Processing notes for import operations
        /// Contains validation errors, processing details, or status messages
        /// </summary>
        public string ProcessingNote { get; set; }
    }
}
