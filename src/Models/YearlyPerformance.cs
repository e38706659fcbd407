/*
 * One security's figures for a year: its prices, its market values and their change, its dividend,
 * options and gain amounts, and its earning, all assigned from outside.
 */
namespace portBE.Models;

    public class YearlyPerformance
    {
        /// <summary>
        /// Unassigned strings stay null, while unassigned decimals read as zero.
        /// </summary>
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public decimal Quantity { get; set; }
        public decimal YearBeginPrice { get; set; }
        public decimal YearEndPrice { get; set; }
        public decimal YearOpeningMV { get; set; }
        public decimal YearClosingMV { get; set; }
        public decimal MVChange { get; set; }
        public decimal TotalDividends { get; set; }
        public decimal NetOptionsAmount { get; set; }
        public decimal NetCapitalGains { get; set; }
        public decimal YearlyEarning { get; set; }
        public decimal EarningPercentage { get; set; }
    }
