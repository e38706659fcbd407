/*
 * Carries one put option analysis to clients, adding the security name and current price.
 */
namespace portBE.Models;

    public class PutOptionsAnalysisDTO
    {
        public int Id { get; set; }
        public DateTime AnalysisDate { get; set; }
        public string Ticker { get; set; }
        public int? SecurityId { get; set; }
        public string SecurityName { get; set; }
        public decimal TargetPrice { get; set; }
        public decimal OptionCost { get; set; }
        public int Weeks { get; set; }
        public decimal? CurrentPrice { get; set; }

        /// <summary>
        /// Copies the stored fields only. SecurityName and CurrentPrice are not set and stay null
        /// until the caller fills them.
        /// </summary>
        public static PutOptionsAnalysisDTO FromPutOptionsAnalysis(PutOptionsAnalysis analysis) => new()
        {
            Id = analysis.Id,
            AnalysisDate = analysis.AnalysisDate,
            Ticker = analysis.Ticker,
            SecurityId = analysis.SecurityId,
            TargetPrice = analysis.TargetPrice,
            OptionCost = analysis.OptionCost,
            Weeks = analysis.Weeks
        };
    }
