/*
 * A query result with the same fields as PositionBuffer, but with no key, length or column-type
 * attributes.
 */
using System;

namespace portBE.Models;

public class PreprocessPositionBufferResult
{
    public string? AccountNumber { get; set; }
    public int? AccountId { get; set; }
    public string? Symbol { get; set; }
    public int? SecurityId { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? AverageCost { get; set; }
    public bool? IsOption { get; set; }
    public string? SecurityTicker { get; set; }
    public decimal? StrikePrice { get; set; }
    /// <summary>
    /// This is DateTime rather than PositionBuffer's DateOnly, so copying it over needs a date
    /// conversion.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public string? OptionType { get; set; }
}
