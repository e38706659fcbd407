using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    // Model for CallOptionsAnalysis table (for storing analyst recommendations)
    [Table("CallOptionsAnalysis")]
    public class CallOptionsAnalysis
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// SQL Server datetime rounds to about 3 ms and rejects DateTime.MinValue, so set this
        /// before saving.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime AnalysisDate { get; set; }  // Date the analysis was run

        [StringLength(30)]
        public string Ticker { get; set; }

        /// <summary>
        /// The Security property below is NotMapped, so EF does not treat this as a foreign key or
        /// load Security from it.
        /// </summary>
        public int? SecurityId { get; set; }

        /// <summary>
        /// decimal(12, 4) allows 8 digits before the point and 4 after, e.g. 12345678.1234.
        /// </summary>
        [Column(TypeName = "decimal(12, 4)")]
        public decimal CurrentCost { get; set; }  // Current price at time of analysis

        [Column(TypeName = "decimal(12, 4)")]
        public decimal TargetPrice { get; set; }

        [Column(TypeName = "decimal(12, 4)")]
        public decimal OptionCost { get; set; }   // Estimated option premium

        public int Weeks { get; set; }            // Weeks until expiration

        // Navigation property
        [NotMapped]
        public virtual Security Security { get; set; }
    }

    // Result model for call options analysis by date
    public class CallOptionsAnalysisByDateResult
    {
        public int Id { get; set; }
        public DateTime AnalysisDate { get; set; }
        public int? SecurityId { get; set; }
        public string Ticker { get; set; } = string.Empty;
        public string? SecurityName { get; set; }
        public decimal TargetPrice { get; set; }
        public decimal OptionCost { get; set; }
        public decimal CurrentCost { get; set; }
        public int Weeks { get; set; }
        public decimal Investment { get; set; }
        public decimal ReturnPercentage { get; set; }
        public decimal GainLoss { get; set; }
    }
}
