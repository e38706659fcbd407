/*
 * A keyless row of raw position import data, keyed by nothing, holding account number, symbol,
 * quantity and average cost. Because it is Keyless, Entity Framework can query these rows but
 * cannot track them for update.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace portBE.Models;
    [Keyless]
    [Table("PositionImport")]
    public class PositionImport
    {
        [StringLength(30)]
        [Unicode(false)]
        public string? AccountNumber { get; set; }

        [StringLength(20)]
        [Unicode(false)]
        public string? Symbol { get; set; }

        /// <summary>
        /// This column is wider than Position's: decimal(12, 3) against decimal(10, 3).
        /// </summary>
        [Column(TypeName="decimal(12, 3)")]
        public decimal? Quantity { get; set; }

        /// <summary>
        /// Four decimal places here, against two in Position, so an average cost of 12.3456 has to
        /// be rounded, to 12.35, to fit Position.AverageCost.
        /// </summary>
        [Column(TypeName="decimal(12, 4)")]
        public decimal? AverageCost { get; set; }
    }
