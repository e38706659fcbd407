/*
 * Holds one row of an account's detailed balance: a security line or another kind of row, told
 * apart by RowType.
 */
namespace portBE.Models;

    public class SecurityAccountDetailedBalanceItem
    {
        public string RowType { get; set; }
        /// <summary>
        /// SecurityId, Quantity and Price are nullable, so rows not tied to one security can leave
        /// them empty.
        /// </summary>
        public int? SecurityId { get; set; }
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public decimal? Quantity { get; set; }
        public DateTime PriceDate { get; set; }
        public decimal? Price { get; set; }
        public decimal MarketValue { get; set; }
        public decimal PercentageOfTotal { get; set; }
        public decimal TotalMarketValue { get; set; }
    }
