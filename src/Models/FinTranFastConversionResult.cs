/*
 * Reports what converting one FinTranFast row into FinTran rows did: counts, the affected rows,
 * and a success flag with a message.
 */
namespace portBE.Models;

    public class FinTranFastConversionResult
    {
        public int FinTranFastId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public int InsertedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int DeletedCount { get; set; }
        /// <summary>
        /// The three lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public List<FinTran> CreatedFinTrans { get; set; } = new();
        public List<FinTran> UpdatedFinTrans { get; set; } = new();
        public List<int> DeletedFinTranIds { get; set; } = new();

        /// <summary>
        /// Built from the three counts only, for example 3, 1 and 0 give "Inserted: 3, Updated: 1,
        /// Deleted: 0".
        /// </summary>
        public string Summary => $"Inserted: {InsertedCount}, Updated: {UpdatedCount}, Deleted: {DeletedCount}";
    }
