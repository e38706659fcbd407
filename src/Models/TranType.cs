/*
 * Maps TranType rows, each a transaction type with a short code, a description, option and
 * security flags, a fee sign and an add-or-subtract direction.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("TranType")]
    public class TranType
    {
        [Key]
        public int Id { get; set; }

        [StringLength(5)]
        [Unicode(false)]
        public string Mnemonic { get; set; }

        [StringLength(30)]
        public string Description { get; set; }

        [Column("isOption")]
        public bool? IsOption { get; set; }

        [Column("forSecurity")]
        public bool? ForSecurity { get; set; }

        [Column("feeSign")]
        public short? FeeSign { get; set; }

        /// <summary>
        /// The "add" default applies only to objects built in C#, and rows read from the table get
        /// their stored value, including null.
        /// </summary>
        [Column("AddOrSubtract")]
        [StringLength(10)]
        public string AddOrSubtract { get; set; } = "add"; // "add" or "subtract" (uses asset value perspective), NOT "none"

        [Column("DefaultFinCatgDescription")]
        [StringLength(100)]
        public string DefaultFinCatgDescription { get; set; }
    }
}
