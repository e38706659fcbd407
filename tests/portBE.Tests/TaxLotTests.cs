/*
 * Seeds one account holding three VTI lots in two statuses, one BND lot and a QQQ position with no
 * lots, then checks the per-status summary and the lot list for that account and VTI, and the
 * cost-basis audit for the account.
 */
using System.Net.Http.Json;
using System.Text.Json;
using portBE.Data;
using portBE.Models;
using Xunit;

namespace portBE.Tests;

public class TaxLotTests
{
    [Fact]
    public async Task SummaryByStatusAndLotsOfAnAccountSecurity()
    {
        using var factory = new SqliteFactory();
        int accountId = 0, securityId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var account = new Account { Description = "Brokerage", PortfolioId = 1 };
            var security = new Security { Symbol = "VTI", Description = "Total Market" };
            var other = new Security { Symbol = "BND", Description = "Bonds" };
            var noLots = new Security { Symbol = "QQQ", Description = "Nasdaq 100" };
            db.AddRange(account, security, other, noLots);
            await db.SaveChangesAsync();
            // QQQ gets a position of 3 but no tax lots, which is the case the audit at the end
            // looks for.
            db.Positions.Add(new Position { AccountId = account.Id, SecurityId = noLots.Id, Quantity = 3, AverageCost = 20 });
            // Every lot has price 10 and Amount of quantity times 10; only the second VTI lot
            // carries an adjusted cost basis.
            TaxLot Lot(Security s, DateTime date, decimal quantity, decimal remaining, string status, decimal? adjusted = null) =>
                new() { AccountId = account.Id, SecurityId = s.Id, TradeDate = date, Quantity = quantity, Price = 10, Amount = quantity * 10, RemainingQuantity = remaining, AdjustedCostBasis = adjusted, Status = status };
            db.TaxLots.AddRange(
                Lot(security, new DateTime(2023, 1, 5), 10, 10, "Open"),
                Lot(security, new DateTime(2023, 6, 5), 5, 5, "Open", adjusted: 60),
                Lot(security, new DateTime(2024, 2, 1), 4, 1, "Partial"),
                Lot(other, new DateTime(2024, 3, 1), 7, 7, "Open"));
            await db.SaveChangesAsync();
            (accountId, securityId) = (account.Id, security.Id);
        });
        var client = factory.CreateClient();

        var summary = await client.GetFromJsonAsync<JsonElement[]>($"/api/TaxLot/summary-by-status?accountId={accountId}&securityId={securityId}");
        // The BND lot is left out by the security filter, leaving two groups: Open, then Partial.
        Assert.Equal(new[] { "Open", "Partial" }, summary.Select(s => s.GetProperty("status").GetString()));
        Assert.Equal(2, summary[0].GetProperty("count").GetInt32());
        // Open group: remaining 10 + 5 = 15, cost basis 10×10 + 5×10 = 150, adjusted 100 + 60 =
        // 160, so the lot without an adjusted basis still counts its 100.
        Assert.Equal(15m, summary[0].GetProperty("totalRemainingQuantity").GetDecimal());
        Assert.Equal(150m, summary[0].GetProperty("totalCostBasis").GetDecimal());
        Assert.Equal(160m, summary[0].GetProperty("totalAdjustedCostBasis").GetDecimal());
        Assert.Equal("Brokerage", summary[0].GetProperty("accountDescription").GetString());

        var lots = await client.GetFromJsonAsync<JsonElement[]>($"/api/TaxLot/by-account-security?accountId={accountId}&securityId={securityId}");
        // Lots come back newest trade date first, and the BND lot is excluded.
        Assert.Equal(new[] { "2024-02-01T00:00:00", "2023-06-05T00:00:00", "2023-01-05T00:00:00" }, lots.Select(l => l.GetProperty("tradeDate").GetString()));
        Assert.Equal("VTI", lots[0].GetProperty("securitySymbol").GetString());

        var audit = await client.GetFromJsonAsync<JsonElement[]>($"/api/TaxLot/cost-basis-audit?accountId={accountId}");
        // QQQ has tax lot quantity 0 against position quantity 3, so it is flagged as a
        // discrepancy.
        var untracked = Assert.Single(audit, a => a.GetProperty("securitySymbol").GetString() == "QQQ");
        Assert.Equal((0m, 3m, true), (untracked.GetProperty("taxLotQuantity").GetDecimal(), untracked.GetProperty("positionQuantity").GetDecimal(), untracked.GetProperty("hasDiscrepancy").GetBoolean()));
    }
}
