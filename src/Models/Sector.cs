/*
 * Maps the Sector table, holding sector names with a display order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("Sector")]
    public class Sector
    {
        [Key]
        public int Id { get; set; }

        [StringLength(50)]
        public string Description { get; set; }

        /// <summary>
        /// SortOrder is an integer. The sort is done by whoever reads it.
        /// </summary>
        public int SortOrder { get; set; }
    }
