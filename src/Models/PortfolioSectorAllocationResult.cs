/*
 * One row of a sector allocation result, giving a sector with its current value and percentage.
 */
namespace portBE.Models;

public class PortfolioSectorAllocationResult {
    public string SectorDescription { get; set; } = string.Empty;
    public decimal CurrentValue { get; set; }
    public decimal CurrentPercent { get; set; }
}
