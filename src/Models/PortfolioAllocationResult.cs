/*
 * One row of an allocation result, giving an asset type and subtype with their current value and
 * percentage.
 */
namespace portBE.Models;

public class PortfolioAllocationResult {
    public string AssetTypeDescription { get; set; } = string.Empty;
    public string SubTypeDescription { get; set; } = string.Empty;
    public decimal CurrentValue { get; set; }
    public decimal CurrentPercent { get; set; }
}
