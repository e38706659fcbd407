/*
 * A staging row for positions, keyed by account number and symbol. It holds the raw identifiers,
 * their resolved AccountId and SecurityId, the quantity and cost, and option details: ticker,
 * strike, expiry and type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace portBE.Models;

    /// <summary>
    /// The composite key is declared both here and by the two Key attributes. Entity Framework
    /// needs both key values present to track a row, even though they are typed as nullable
    /// strings.
    /// </summary>
    [PrimaryKey("AccountNumber", "Symbol")]
    [Table("PositionBuffer")]
    public class PositionBuffer {
        [Key]
        [StringLength(60)]
        public string? AccountNumber { get; set; }

        /// <summary>
        /// Resolved ids are nullable and independent of the key, so a row can be stored before its
        /// account or security is matched.
        /// </summary>
        public int? AccountId { get; set; }

        [Key]
        [StringLength(60)]
        public string? Symbol { get; set; }

        public int? SecurityId { get; set; }

        [Column(TypeName="decimal(10, 3)")]
        public decimal? Quantity { get; set; }

        [Column(TypeName="decimal(9, 2)")]
        public decimal? AverageCost { get; set; }

        [Column("isOption")]
        public bool? IsOption { get; set; }

        [StringLength(30)]
        [Unicode(false)]
        public string? SecurityTicker { get; set; }

        /// <summary>
        /// decimal(12, 2) allows 10 digits before the point for the strike price.
        /// </summary>
        [Column(TypeName="decimal(12, 2)")]
        public decimal? StrikePrice { get; set; }

        /// <summary>
        /// DateOnly here, while PreprocessPositionBufferResult uses DateTime, so moving values
        /// between the two needs a conversion such as DateOnly.FromDateTime.
        /// </summary>
        public DateOnly? ExpiryDate { get; set; }

        /// <summary>
        /// A single non-Unicode character column; longer values fail StringLength validation.
        /// </summary>
        [StringLength(1)]
        [Unicode(false)]
        public string? OptionType { get; set; }
    }
