/*
 * Holds one line of a rebalance: the current and target shares of an asset type or subtype and the
 * transaction for it.
 */
namespace portBE.Models;

    public class RebalanceResult
    {
        public int AssetTypeId { get; set; }
        public string AssetTypeDescription { get; set; }
        /// <summary>
        /// SubTypeId is null for a line covering the whole asset type, matching a RebalModelTarget
        /// with no subtype.
        /// </summary>
        public int? SubTypeId { get; set; }
        public string SubTypeDescription { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentPercent { get; set; }
        public decimal TargetPercent { get; set; }
        /// <summary>
        /// Diff and Transaction are supplied by whoever builds the row. This class computes
        /// nothing.
        /// </summary>
        public decimal Diff { get; set; }
        public decimal Transaction { get; set; }
    }
