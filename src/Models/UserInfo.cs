/*
 * Maps UserInfo rows that hold a user's description, email, active flag, last-use time, password
 * hash and salt bytes, and three optional token or key strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    /// <summary>
    /// User information and authentication table
    /// </summary>
    [Table("UserInfo")]
    public class UserInfo
    {
        [Key]
        public int Id { get; set; }

        [StringLength(30)]
        public string Description { get; set; }

        [StringLength(80)]
        public string PassPhrase { get; set; }

        [StringLength(40)]
        [Column("eMail")]
        public string EMail { get; set; }

        /// <summary>
        /// This is non-nullable, so a new object holds DateTime.MinValue until it is set.
        /// </summary>
        public DateTime LastUsed { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// There is no length attribute, so the hash and salt byte arrays get the provider's
        /// default binary column size.
        /// </summary>
        public byte[] PasswordHash { get; set; }

        public byte[] PasswordSalt { get; set; }

        [StringLength(500)]
        public string? SimplefinToken { get; set; }

        // What the setup token was exchanged for at the first sync
        [StringLength(500)]
        public string? SimplefinAccessToken { get; set; }

        [StringLength(500)]
        [Column("TwelveDataAPIKey")]
        public string? TwelveDataAPIKey { get; set; }
    }
}
