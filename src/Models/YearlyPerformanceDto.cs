/*
 * Holds a row of yearly price, market-value, dividend, options and capital-gain figures for a
 * symbol, and converts it into the YearlyPerformance model.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

/// <summary>
/// DTO to receive raw data from SQL function
/// </summary>
public class YearlyPerformanceDto
{
    public string Symbol { get; set; } = string.Empty;
    public string SecurityDescription { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal YearBeginPrice { get; set; }
    public decimal YearEndPrice { get; set; }
    public decimal YearOpeningMV { get; set; }
    public decimal YearClosingMV { get; set; }
    public decimal MVChange { get; set; }
    public decimal TotalDividends { get; set; }
    public decimal NetOptionsAmount { get; set; }
    public decimal NetCapitalGains { get; set; }
    public decimal YearlyEarning { get; set; }
    
    /// <summary>
    /// Copies all twelve properties one-to-one with no recomputation, so MVChange and YearlyEarning
    /// stay as received, and any new property must also be added here or it keeps its default.
    /// </summary>
    public YearlyPerformance ToYearlyPerformance() => new()
    {
        Symbol = Symbol,
        SecurityDescription = SecurityDescription,
        Quantity = Quantity,
        YearBeginPrice = YearBeginPrice,
        YearEndPrice = YearEndPrice,
        YearOpeningMV = YearOpeningMV,
        YearClosingMV = YearClosingMV,
        MVChange = MVChange,
        TotalDividends = TotalDividends,
        NetOptionsAmount = NetOptionsAmount,
        NetCapitalGains = NetCapitalGains,
        YearlyEarning = YearlyEarning
    };
}
