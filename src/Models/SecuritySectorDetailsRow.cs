/*
 * Holds one security-sector pairing with the security's market value and the sector's sort order.
 */
namespace portBE.Models;

    public class SecuritySectorDetailsRow
    {
        public int SecurityId { get; set; }
        public string Symbol { get; set; }
        public string SecurityDescription { get; set; }
        public int SectorId { get; set; }
        public string SectorDescription { get; set; }
        /// <summary>
        /// SectorSortOrder lets rows be ordered as the Sector table orders them.
        /// </summary>
        public int SectorSortOrder { get; set; }
        public decimal MarketValue { get; set; }
    }
