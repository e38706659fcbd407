/*
 * Carries a SecurityTran to clients, adding the descriptions of its account, security and
 * transaction type.
 */
namespace portBE.Models;

    public class SecurityTranDTO
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public int SecurityId { get; set; }
        public int TranTypeId { get; set; }
        public DateTime TranDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal MarketValue { get; set; }
        public decimal? Fees { get; set; }
        public string Description { get; set; }
        public bool IsOption { get; set; }
        public string SecurityTicker { get; set; }
        public decimal? StrikePrice { get; set; }
        public DateOnly? ExpiryDate { get; set; }
        public decimal? SecurityPrice { get; set; }
        /// <summary>
        /// The three descriptions have no column in SecurityTran, so whoever builds the DTO
        /// supplies them.
        /// </summary>
        public string AccountDescription { get; set; }
        public string SecurityDescription { get; set; }
        public string TranTypeDescription { get; set; }
        /// <summary>
        /// Defaults to "add" when nothing else is assigned.
        /// </summary>
        public string AddOrSubtract { get; set; } = "add";
    }
