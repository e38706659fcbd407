/*
 * Names a security by id, symbol and description for price work.
 */
namespace portBE.Models;

    public class SecurityForPriceDTO
    {
        public int SecurityId { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
    }
