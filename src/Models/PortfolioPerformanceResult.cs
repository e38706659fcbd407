/*
 * Holds one asset type and subtype line of portfolio performance: value, share of the whole, cost
 * and gain or loss.
 */
namespace portBE.Models;

    public class PortfolioPerformanceResult
    {
        public string AssetTypeDescription { get; set; }
        public string SubTypeDescription { get; set; }
        public decimal CurrentValue { get; set; }
        public decimal CurrentPercent { get; set; }
        public decimal TotalCost { get; set; }
        public decimal GainLoss { get; set; }
        public decimal GainLossPercent { get; set; }
    }
