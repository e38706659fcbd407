/*
 * Counts buy and sell transactions and opening tax lots, each as a total, processed and pending.
 */
namespace portBE.Models;

    public class ProcessingStatisticsDto
    {
        public int TotalBuyTransactions { get; set; }
        /// <summary>
        /// Only the buy processed and pending counts are nullable. The sell and tax lot counts
        /// always carry a number.
        /// </summary>
        public int? BuyTransactionsProcessed { get; set; }
        public int? BuyTransactionsPending { get; set; }
        public int TotalSellTransactions { get; set; }
        public int SellTransactionsProcessed { get; set; }
        public int SellTransactionsPending { get; set; }
        public int TotalOpeningTaxLots { get; set; }
        public int OpeningTaxLotsConverted { get; set; }
        public int OpeningTaxLotsPending { get; set; }
    }
