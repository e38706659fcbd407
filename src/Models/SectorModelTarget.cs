/*
 * Maps the SectorModelTarget table: the target percent that a sector model gives one sector.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("SectorModelTarget")]
    public class SectorModelTarget
    {
        [Key]
        public int Id { get; set; }

        public int SectorModelId { get; set; }

        public int SectorId { get; set; }

        /// <summary>
        /// Same decimal(9, 4) scale as SectorAllocation.Percentage.
        /// </summary>
        [Column(TypeName = "decimal(9, 4)")]
        public decimal TargetPercent { get; set; }
    }
