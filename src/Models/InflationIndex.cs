using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    /// <summary>
    /// Yearly index table. decimal(10, 4) keeps four places, so 123.45678 is stored as 123.4568.
    /// </summary>
    [Table("InflationIndex")]
    public class InflationIndex
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The calendar year that IndexValue applies to.
        /// </summary>
        public int Year { get; set; }

        // Index value for the year (e.g. CPI), read by usp_YearlyIncExp
        [Column(TypeName = "decimal(10, 4)")]
        public decimal IndexValue { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }
