using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    /// <summary>
    /// Entity for tracking TwelveData current rate fetch errors
    /// </summary>
    [Table("TwelveDataError")]
    public class TwelveDataError
    {
        /// <summary>
        /// Unique identifier for the error record
        /// </summary>
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// Foreign key to the security that failed to fetch
        /// </summary>
        public int SecurityId { get; set; }
        
        /// <summary>
        /// Date for which the current rate fetch failed
        /// </summary>
        [Column(TypeName = "date")]
        public DateTime AsOfDate { get; set; }
        
        /// <summary>
        /// Error message describing why the fetch failed
        /// </summary>
        [StringLength(500)]
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// When this error was recorded
        /// </summary>
        [Column(TypeName = "datetime2")]
        public DateTime CreatedDate { get; set; }
        
        /// <summary>
        /// Navigation property to the security that failed
        /// </summary>
        [NotMapped]
        public virtual Security Security { get; set; }
    }
}
