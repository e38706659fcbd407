/*
 * Maps the FinTranFast table, a grid row holding up to ten amounts for one category, account and
 * month. FinTran rows made from it point back through FinTranFastId, and
 * FinTranFastConversionResult reports how such a conversion went.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("FinTranFast")]
    public class FinTranFast
    {
        [Key]
        public int Id { get; set; }
        public int PortfolioId { get; set; }
        public int AccountId { get; set; }
        public int FinCatgId { get; set; }
        /// <summary>
        /// EntryMonth and EntryYear are plain integers with no range check here, so values such as
        /// 13 are not rejected by this class.
        /// </summary>
        public int EntryMonth { get; set; }
        public int EntryYear { get; set; }
        /// <summary>
        /// Data01 through Data10 are ten separate decimal(18, 2) columns rather than a list. Adding
        /// an eleventh slot means a new column.
        /// </summary>
        [Column(TypeName = "decimal(18, 2)")] public decimal Data01 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data02 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data03 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data04 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data05 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data06 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data07 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data08 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data09 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Data10 { get; set; }
        /// <summary>
        /// No defaults here, so CreatedAt and UpdatedAt stay DateTime.MinValue unless set before
        /// saving.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// FinCatgDescription and AccountDescription are not stored. They must be filled after
        /// loading for display.
        /// </summary>
        [NotMapped]
        public string FinCatgDescription { get; set; }

        [NotMapped]
        public string AccountDescription { get; set; }
    }
