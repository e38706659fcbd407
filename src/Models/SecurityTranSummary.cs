namespace portBE.Models;

    // One row per account and security: the totals of its security transactions
    public class SecurityTranSummary
    {
        public int AccountId { get; set; }
        public string AccountDescription { get; set; }
        public int SecurityId { get; set; }
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public int TranCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalMarketValue { get; set; }
        public DateTime FirstTranDate { get; set; }
        public DateTime LastTranDate { get; set; }
    }
