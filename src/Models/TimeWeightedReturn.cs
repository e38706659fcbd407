/*
 * Holds one security's time-weighted return over a period: opening and ending quantity and value,
 * income and cash flows, and the resulting percent.
 */
namespace portBE.Models;

    public class TimeWeightedReturn
    {
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public decimal OpeningQuantity { get; set; }
        public decimal EndingQuantity { get; set; }
        public decimal BeginningCost { get; set; }
        public decimal BeginningMV { get; set; }
        public decimal EndingMV { get; set; }
        /// <summary>
        /// MVChange, TotalReturn, NetCashFlows and TWRPercent are supplied by whoever builds the
        /// row. This class computes nothing.
        /// </summary>
        public decimal MVChange { get; set; }
        public decimal TotalDividends { get; set; }
        public decimal NetOptionsAmount { get; set; }
        public decimal NetCapitalGains { get; set; }
        public decimal TotalReturn { get; set; }
        public decimal NetCashFlows { get; set; }
        public decimal TWRPercent { get; set; }
    }
