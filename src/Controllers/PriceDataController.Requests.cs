/*
 * Defines the JSON bodies for creating and updating a single price, plus a latest-price row shape;
 * the controller turns each create/update field into one stored-procedure parameter.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace portBE.Controllers
{
    // Request model for creating a new price
    public class CreatePriceRequest
    {
        public int SecurityId { get; set; }
        /// <summary>
        /// Declared non-null, but binding can still leave it null, so the controller sends an empty
        /// string in that case.
        /// </summary>
        public string Symbol { get; set; } = null!;
        public DateTime AsOfDate { get; set; }
        public decimal ClosePrice { get; set; }
        /// <summary>
        /// The optional market fields are sent to SQL as NULL when absent, not as zero.
        /// </summary>
        public long? Volume { get; set; }
        public decimal? OpenPrice { get; set; }
        public decimal? HighPrice { get; set; }
        public decimal? LowPrice { get; set; }
        /// <summary>
        /// Null becomes "Manual" when the controller builds the parameter.
        /// </summary>
        public string? DataSource { get; set; }
    }

    // Request model for updating a price
    public class UpdatePriceRequest
    {
        /// <summary>
        /// Must equal the route id, or the update is rejected with 400 before any SQL runs.
        /// </summary>
        public int Id { get; set; }
        public int SecurityId { get; set; }
        public string Symbol { get; set; } = null!;
        public DateTime AsOfDate { get; set; }
        public decimal ClosePrice { get; set; }
        public long? Volume { get; set; }
        public decimal? OpenPrice { get; set; }
        public decimal? HighPrice { get; set; }
        public decimal? LowPrice { get; set; }
        public string? DataSource { get; set; }
    }

    // Result model for latest price
    public class LatestPriceResult
    {
        public int Id { get; set; }
        public int SecurityId { get; set; }
        public string Symbol { get; set; } = null!;
        public DateTime AsOfDate { get; set; }
        public decimal? PriceValue { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }
}
