/*
 * Carries one call-option analysis to clients, adding the security name and current price, which
 * the stored analysis does not hold.
 */
namespace portBE.Models;

    public class CallOptionsAnalysisDTO
    {
        public int Id { get; set; }
        public DateTime AnalysisDate { get; set; }
        public string Ticker { get; set; }
        public int? SecurityId { get; set; }
        public string SecurityName { get; set; }
        public decimal TargetPrice { get; set; }
        public decimal OptionCost { get; set; }
        public decimal CurrentCost { get; set; }
        public int Weeks { get; set; }
        public decimal? CurrentPrice { get; set; }

        /// <summary>
        /// Copies the stored fields only. SecurityName and CurrentPrice are not set here and stay
        /// null until the caller fills them.
        /// </summary>
        public static CallOptionsAnalysisDTO FromCallOptionsAnalysis(CallOptionsAnalysis analysis) => new()
        {
            Id = analysis.Id,
            AnalysisDate = analysis.AnalysisDate,
            Ticker = analysis.Ticker,
            SecurityId = analysis.SecurityId,
            TargetPrice = analysis.TargetPrice,
            OptionCost = analysis.OptionCost,
            CurrentCost = analysis.CurrentCost,
            Weeks = analysis.Weeks
        };
    }
