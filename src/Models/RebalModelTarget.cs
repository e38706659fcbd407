/*
 * Maps the RebalModelTarget table: the target percent that a rebalancing model gives an asset type
 * or subtype.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("RebalModelTarget")]
    public class RebalModelTarget
    {
        [Key]
        public int Id { get; set; }

        public int RebalModelId { get; set; }

        public int AssetTypeId { get; set; }

        // NULL: the target covers the whole asset type
        public int? AssetSubTypeId { get; set; }

        /// <summary>
        /// Four decimal places within nine digits, so targets up to 99999.9999 fit.
        /// </summary>
        [Column(TypeName = "decimal(9, 4)")]
        public decimal TargetPercent { get; set; }
    }
