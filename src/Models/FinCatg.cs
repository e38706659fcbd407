/*
 * Maps the FinCatg table, holding a portfolio's finance categories with a description and an
 * active flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("FinCatg")]
    public class FinCatg
    {
        [Key]
        public int Id { get; set; }

        public int PortfolioId { get; set; }

        [StringLength(100)]
        public string Description { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Nullable, so a category may have no transaction type.
        /// </summary>
        public int? FinTranTypeId { get; set; }
    }
