/*
 * Carries a Price to clients without its timestamps or its Security navigation.
 */
namespace portBE.Models;

    public class PriceDTO
    {
        public int Id { get; set; }
        public int SecurityId { get; set; }
        public string Symbol { get; set; }
        public DateTime AsOfDate { get; set; }
        public decimal ClosePrice { get; set; }
        public long? Volume { get; set; }
        public decimal? OpenPrice { get; set; }
        public decimal? HighPrice { get; set; }
        public decimal? LowPrice { get; set; }
        /// <summary>
        /// DataSource is passed through as stored and may be null.
        /// </summary>
        public string DataSource { get; set; }
    }
