/*
 * Maps the AccTrans table: one transaction row owned by a required UserInfo and optionally linked
 * to an Account, with its posted date, amount, description, optional category and type, and the
 * time it was imported.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("AccTrans")]
    public class AccTrans
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int UserInfoId { get; set; }

        [Required]
        [StringLength(100)]
        public string AccountNumber { get; set; } = null!;

        [Required]
        [StringLength(100)]
        public string AccountName { get; set; } = null!;

        /// <summary>
        /// Nullable, so a transaction can be stored without a matching Account row; the Account
        /// navigation is then null.
        /// </summary>
        public int? AccountId { get; set; }

        [ForeignKey("AccountId")]
        public virtual Account? Account { get; set; }

        [Required]
        public DateTime PostedDate { get; set; }

        [Required]
        public decimal Amount { get; set; }

        [Required]
        [StringLength(500)]
        public string Description { get; set; } = null!;

        [StringLength(100)]
        public string? Category { get; set; }

        [StringLength(100)]
        public string? Type { get; set; }

        /// <summary>
        /// Not marked Required, but as a non-nullable DateTime it always holds a value,
        /// DateTime.MinValue if never set.
        /// </summary>
        public DateTime ImportedAt { get; set; }

        [ForeignKey("UserInfoId")]
        public virtual UserInfo UserInfo { get; set; } = null!;
    }
}
