/*
 * Maps the SectorModel table, naming a set of sector targets.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("SectorModel")]
    public class SectorModel
    {
        [Key]
        public int Id { get; set; }

        [StringLength(50)]
        public string Description { get; set; }
    }
