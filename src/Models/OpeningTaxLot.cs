/*
 * Maps the OpeningTaxLot table: a starting holding of a security in an account with its date,
 * quantity, cost basis and status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("OpeningTaxLot")]
    public class OpeningTaxLot
    {
        [Key]
        public int Id { get; set; }

        public int AccountId { get; set; }

        public int SecurityId { get; set; }

        public DateTime OpeningDate { get; set; }

        /// <summary>
        /// Quantity keeps four decimal places, while cost basis keeps two.
        /// </summary>
        [Column(TypeName = "decimal(18, 4)")]
        public decimal OpeningQuantity { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal OpeningCostBasis { get; set; }

        [StringLength(20)]
        public string Status { get; set; }
    }
