/*
 * Holds one security's return figures: holding period, current position, income from dividends,
 * realized gains and options, and total and annualized return.
 */
namespace portBE.Models;

    public class OverallReturnAnalysis
    {
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public DateTime AcquisitionDate { get; set; }
        /// <summary>
        /// DaysHeld is a whole count, while YearsHeld is decimal so that part years are kept.
        /// </summary>
        public int DaysHeld { get; set; }
        public decimal YearsHeld { get; set; }
        public decimal CurrentQuantity { get; set; }
        public decimal CurrentCostBasis { get; set; }
        public decimal CurrentMarketValue { get; set; }
        public decimal UnrealizedGain { get; set; }
        public decimal TotalDividends { get; set; }
        public decimal TotalRealizedGains { get; set; }
        public decimal NetOptionsAmount { get; set; }
        /// <summary>
        /// TotalReturn and the two percent fields are filled by whoever builds the row. This class
        /// computes nothing.
        /// </summary>
        public decimal TotalReturn { get; set; }
        public decimal TotalReturnPercent { get; set; }
        public decimal AnnualizedReturnPercent { get; set; }
    }
