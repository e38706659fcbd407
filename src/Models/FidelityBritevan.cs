/*
 * Maps the FidelityBritevan table, exposing only its integer key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("FidelityBritevan")]
    public class FidelityBritevan
    {
        [Key]
        public int Id { get; set; }
    }
