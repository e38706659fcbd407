/*
 * Carries a security's id, symbol and description.
 */
namespace portBE.Models;

    public class SecurityBasicDto
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
    }
