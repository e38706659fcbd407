/*
 * Holds one parsed line of a price CSV, before it becomes a Price.
 */
namespace portBE.Models;

    public class PriceCsvDTO
    {
        /// <summary>
        /// Date stays a string. Turning it into an AsOfDate is left to the caller.
        /// </summary>
        public string Date { get; set; }
        public decimal Close { get; set; }
        public long? Volume { get; set; }
        public decimal? Open { get; set; }
        public decimal? High { get; set; }
        public decimal? Low { get; set; }
    }
