/*
 * Holds one row of put option analyses listed by date, with the security name added.
 */
namespace portBE.Models;

    public class PutOptionsAnalysisByDateResult
    {
        public int Id { get; set; }
        public DateTime AnalysisDate { get; set; }
        public string Ticker { get; set; }
        public int? SecurityId { get; set; }
        /// <summary>
        /// SecurityName is a reference type with no default, so it is null unless the query
        /// supplies it.
        /// </summary>
        public string SecurityName { get; set; }
        public decimal TargetPrice { get; set; }
        public decimal OptionCost { get; set; }
        public int Weeks { get; set; }
    }
