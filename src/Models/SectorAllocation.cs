/*
 * Maps the SectorAllocation table, which gives the percentage of a security assigned to a sector.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("SectorAllocation")]
    public class SectorAllocation
    {
        [Key]
        public int Id { get; set; }

        public int SecurityId { get; set; }

        public int SectorId { get; set; }

        /// <summary>
        /// Four decimal places within nine digits, as on the sector and rebalance targets.
        /// </summary>
        [Column(TypeName = "decimal(9, 4)")]
        public decimal Percentage { get; set; }
    }
