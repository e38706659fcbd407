/*
 * Maps the DividendTran table: one row holds a year of dividend amounts for a portfolio, account
 * and security. There is one column per calendar month.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("DividendTran")]
    public class DividendTran
    {
        [Key]
        public int Id { get; set; }
        public int PortfolioId { get; set; }
        public int AccountId { get; set; }
        public int SecurityId { get; set; }
        /// <summary>
        /// Month01 through Month12 belong to this year, so a row never spans two years.
        /// </summary>
        public int Year { get; set; }
        /// <summary>
        /// Each month amount is stored as decimal(18, 2), so values are kept to two places in the
        /// database, for example 12.345 is stored with only two decimals.
        /// </summary>
        [Column(TypeName = "decimal(18, 2)")] public decimal Month01 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month02 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month03 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month04 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month05 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month06 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month07 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month08 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month09 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month10 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month11 { get; set; }
        [Column(TypeName = "decimal(18, 2)")] public decimal Month12 { get; set; }
        /// <summary>
        /// CreatedAt and UpdatedAt have no defaults here. Whoever saves the row must set them, or
        /// they stay DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
