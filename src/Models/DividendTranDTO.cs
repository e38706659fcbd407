/*
 * Sends a DividendTran row to clients with the security's symbol and name added. The property
 * names are lower case as written.
 */
namespace portBE.Models;

    public class DividendTranDTO
    {
        public int id { get; set; }
        public int portfolioId { get; set; }
        public int accountId { get; set; }
        public int securityId { get; set; }
        /// <summary>
        /// symbol and securityName have no column in DividendTran, so whatever builds this DTO must
        /// supply them from the security.
        /// </summary>
        public string symbol { get; set; }
        public string securityName { get; set; }
        public int year { get; set; }
        /// <summary>
        /// month01 through month12 match Month01 through Month12 on the entity one for one.
        /// </summary>
        public decimal month01 { get; set; }
        public decimal month02 { get; set; }
        public decimal month03 { get; set; }
        public decimal month04 { get; set; }
        public decimal month05 { get; set; }
        public decimal month06 { get; set; }
        public decimal month07 { get; set; }
        public decimal month08 { get; set; }
        public decimal month09 { get; set; }
        public decimal month10 { get; set; }
        public decimal month11 { get; set; }
        public decimal month12 { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
    }
