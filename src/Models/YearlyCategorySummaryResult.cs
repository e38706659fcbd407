/*
 * One row of a yearly summary: a Section and FinCatg pair with an amount for each month, plus
 * Total and PercentageOfTotal, with no logic of its own.
 */
namespace portBE.Models;

    public class YearlyCategorySummaryResult
    {
        public string Section { get; set; }
        public string FinCatg { get; set; }
        public decimal January { get; set; }
        public decimal February { get; set; }
        public decimal March { get; set; }
        public decimal April { get; set; }
        public decimal May { get; set; }
        public decimal June { get; set; }
        public decimal July { get; set; }
        public decimal August { get; set; }
        public decimal September { get; set; }
        public decimal October { get; set; }
        public decimal November { get; set; }
        public decimal December { get; set; }
        /// <summary>
        /// Total and PercentageOfTotal are not computed from the month properties here; they hold
        /// whatever the code filling the row assigns.
        /// </summary>
        public decimal Total { get; set; }
        public decimal PercentageOfTotal { get; set; }
    }
