/*
 * A portfolio owned by a user through UserInfoId, with a short description and an active flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("Portfolio")]
    public class Portfolio
    {
        [Key]
        public int Id { get; set; }

        [StringLength(30)]
        public string Description { get; set; } = null!;

        public bool Active { get; set; }

        public int UserInfoId { get; set; }
    }
