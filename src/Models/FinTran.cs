using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("FinTran")]
    public class FinTran
    {
        [Key]
        public int Id { get; set; }

        public int PortfolioId { get; set; }

        public int AccountId { get; set; }

        public DateTime TranDate { get; set; }

        [StringLength(200)]
        public string Description { get; set; }

        public int FinTranTypeId { get; set; }

        public int FinCatgId { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; }

        [Column(TypeName = "datetime2")]
        public DateTime CreatedAt { get; set; }

        // Set when the row was made from a FinTranFast grid entry
        public int? FinTranFastId { get; set; }

        // Set when the row was made from a DividendTran entry
        public int? DividendTranId { get; set; }
    }
