/*
 * Maps the UserInfo table as AuthUserInfo: a user's description, optional email, last-used time
 * and active flag, password hash and salt, plus an optional per-user connection string and service
 * tokens.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("UserInfo")]
    public class AuthUserInfo
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [StringLength(30)]
        public string Description { get; set; } = null!;

        [StringLength(40)]
        public string? eMail { get; set; }

        public DateTime LastUsed { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// Hash and salt are kept as separate raw byte arrays; both start null despite the
        /// non-nullable type and stay null until assigned.
        /// </summary>
        public byte[] PasswordHash { get; set; } = null!;
        public byte[] PasswordSalt { get; set; } = null!;

        [StringLength(500)]
        public string? DBConnection { get; set; }

        [StringLength(500)]
        public string? SimplefinToken { get; set; }

        // What the setup token was exchanged for at the first sync
        [StringLength(500)]
        public string? SimplefinAccessToken { get; set; }

        [Column("TwelveDataAPIKey")]
        [StringLength(500)]
        public string? TwelveDataAPIKey { get; set; }
    }
}
