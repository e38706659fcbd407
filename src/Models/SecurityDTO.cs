/*
 * Carries a security's id, symbol and name with lower-case property names.
 */
namespace portBE.Models;

    public class SecurityDTO
    {
        public int id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
    }
