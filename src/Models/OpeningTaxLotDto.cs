/*
 * Carries rows read from the OpeningTaxLot procedures and turns them into entity objects.
 */
namespace portBE.Models;

    // A row of the OpeningTaxLot select procedures
    public class OpeningTaxLotDto
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public int SecurityId { get; set; }
        public DateTime OpeningDate { get; set; }
        public decimal OpeningQuantity { get; set; }
        public decimal OpeningCostBasis { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Copies every field, including Id, so the result refers to the same row and is not a new
        /// one.
        /// </summary>
        public OpeningTaxLot ToOpeningTaxLot() => new()
        {
            Id = Id,
            AccountId = AccountId,
            SecurityId = SecurityId,
            OpeningDate = OpeningDate,
            OpeningQuantity = OpeningQuantity,
            OpeningCostBasis = OpeningCostBasis,
            Status = Status
        };
    }
