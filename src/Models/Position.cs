/*
 * A holding of one security in one account, with nullable quantity and average cost.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace portBE.Models;

    [Table("Position")]
    public class Position
    {
        [Key]

        public int Id { get; set; }

        public int AccountId { get; set; }

        public int SecurityId { get; set; }

        /// <summary>
        /// decimal(10, 3) allows 7 digits before the point and 3 after, for example 1234567.891.
        /// </summary>
        [Column(TypeName = "decimal(10, 3)")]
        public decimal? Quantity { get; set; }

        /// <summary>
        /// decimal(9, 2) allows 7 digits before the point and 2 after, for example 1234567.89.
        /// </summary>
        [Column(TypeName = "decimal(9, 2)")]
        public decimal? AverageCost { get; set; }

    }
