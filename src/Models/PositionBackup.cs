/*
 * A copy of the Position layout with the same column types, but here Quantity and AverageCost are
 * non-nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models {
    [Table("PositionBackup")]
    public class PositionBackup {
        [Key]
        public int Id { get; set; }

        public int AccountId { get; set; }

        public int SecurityId { get; set; }

        /// <summary>
        /// Unlike Position, this column is not nullable, so a null quantity from Position has no
        /// direct representation here.
        /// </summary>
        [Column(TypeName="decimal(10, 3)")]
        public decimal Quantity { get; set; }

        [Column(TypeName="decimal(9, 2)")]
        public decimal AverageCost { get; set; }
    }
}
