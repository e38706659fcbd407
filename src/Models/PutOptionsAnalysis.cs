/*
 * Maps the PutOptionsAnalysis table: a put option's target price, cost and length in weeks for a
 * ticker on a date.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("PutOptionsAnalysis")]
    public class PutOptionsAnalysis
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Stored in the SQL datetime type, not datetime2.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime AnalysisDate { get; set; }

        [StringLength(30)]
        public string Ticker { get; set; }

        /// <summary>
        /// Nullable, so an analysis may name only a ticker with no linked security.
        /// </summary>
        public int? SecurityId { get; set; }

        /// <summary>
        /// TargetPrice and OptionCost keep four decimal places within twelve digits.
        /// </summary>
        [Column(TypeName = "decimal(12, 4)")]
        public decimal TargetPrice { get; set; }

        [Column(TypeName = "decimal(12, 4)")]
        public decimal OptionCost { get; set; }

        public int Weeks { get; set; }
    }
