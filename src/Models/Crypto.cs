/*
 * Maps the Crypto table, exposing only its key column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("Crypto")]
    public class Crypto
    {
        [Key]
        public int Id { get; set; }
    }
