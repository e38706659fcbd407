/*
 * A flattened position for reads, combining Position fields with security description, symbol,
 * price and a cash-equivalent flag. All numeric fields here are non-nullable.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    public class PositionDTO
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public int SecurityId { get; set; }
        /// <summary>
        /// The Column type hints affect only an Entity Framework mapping of this type.
        /// </summary>
        [Column(TypeName = "decimal(10, 3)")]
        public decimal Quantity { get; set; }
        [Column(TypeName = "decimal(9, 2)")]
        public decimal AverageCost { get; set; }
        public string? SecurityDescription { get; set; }
        public string? SecuritySymbol { get; set; }
        [Column(TypeName = "decimal(9, 2)")]
        public decimal Price { get; set; }
        public bool IsCashEquivalent { get; set; }
    }
}
