/*
 * Maps the Price table, with one closing price per security and date plus optional volume and
 * open, high and low values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("Price")]
    public class Price
    {
        [Key]
        public int Id { get; set; }

        public int SecurityId { get; set; }

        [StringLength(30)]
        public string Symbol { get; set; }

        public DateTime AsOfDate { get; set; }

        /// <summary>
        /// Prices keep five decimal places. ClosePrice is required, and the other price fields and
        /// Volume may be null.
        /// </summary>
        [Column(TypeName = "decimal(18, 5)")]
        public decimal ClosePrice { get; set; }

        public long? Volume { get; set; }

        [Column(TypeName = "decimal(18, 5)")]
        public decimal? OpenPrice { get; set; }

        [Column(TypeName = "decimal(18, 5)")]
        public decimal? HighPrice { get; set; }

        [Column(TypeName = "decimal(18, 5)")]
        public decimal? LowPrice { get; set; }

        [StringLength(50)]
        public string DataSource { get; set; }

        /// <summary>
        /// CreatedDate and UpdatedDate have no defaults, so they must be set before saving.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        public DateTime UpdatedDate { get; set; }

        /// <summary>
        /// The Security navigation is not mapped, so EF will not load or save it through Price.
        /// </summary>
        [NotMapped]
        public virtual Security Security { get; set; }
    }
