/*
 * One year's income and expense figures: five income kinds with TotalIncome, three expense kinds
 * with TotalExpense, and NetAmount.
 */
namespace portBE.Models;

    public class YearlyIncExpReport
    {
        public int Year { get; set; }
        public decimal PayrollIncome { get; set; }
        public decimal DividendIncome { get; set; }
        public decimal OptionsIncome { get; set; }
        public decimal CapitalGainsIncome { get; set; }
        public decimal OtherIncome { get; set; }
        public decimal TotalIncome { get; set; }
        public decimal MandatoryExpense { get; set; }
        public decimal DiscretionaryExpense { get; set; }
        public decimal LeisureExpense { get; set; }
        public decimal TotalExpense { get; set; }
        public decimal NetAmount { get; set; }
        /// <summary>
        /// Only these two amounts are nullable, so a year can leave them empty instead of
        /// defaulting to zero.
        /// </summary>
        public decimal? InflationIndex { get; set; }
        public decimal? AdjustedNet { get; set; }
    }
