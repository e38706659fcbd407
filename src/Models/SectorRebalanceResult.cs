/*
 * Holds one sector line of a rebalance: current and target shares and the transaction to reach the
 * target.
 */
namespace portBE.Models;

    public class SectorRebalanceResult
    {
        public int SectorId { get; set; }
        public string SectorDescription { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentPercent { get; set; }
        public decimal TargetPercent { get; set; }
        public decimal Diff { get; set; }
        /// <summary>
        /// Supplied by whoever builds the row. This class computes nothing.
        /// </summary>
        public decimal Transaction { get; set; }
    }
