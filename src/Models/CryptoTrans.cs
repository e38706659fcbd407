/*
 * Maps the CryptoTrans table, exposing only its integer key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("CryptoTrans")]
    public class CryptoTrans
    {
        [Key]
        public int Id { get; set; }
    }
