/*
 * Seeds two accounts, two securities, one transaction type and three transactions through the
 * factory's context, then reads the transaction list, the account list and the swap-utility
 * security list as raw JSON. Reading raw JSON pins the exact property names and values a client
 * sees, including the fallback for a transaction whose type has no row.
 */
using System.Net.Http.Json;
using System.Text.Json;
using portBE.Data;
using portBE.Models;
using Xunit;

namespace portBE.Tests;

public class SecurityTranTests
{
    [Fact]
    public async Task ListsCarryTheDescriptionsTheLookupsFillIn()
    {
        using var factory = new SqliteFactory();
        // Ids exist only after SaveChangesAsync assigns them inside the callback, so they are
        // copied out to these locals for the requests made afterwards.
        int accountId = 0, otherAccountId = 0, securityId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var account = new Account { Description = "Brokerage", PortfolioId = 1 };
            var other = new Account { Description = "Adviser", PortfolioId = 1 };
            var security = new Security { Symbol = "VTI", Description = "Total Market" };
            var unused = new Security { Symbol = "BND", Description = "Bonds" };
            var buy = new TranType { Mnemonic = "B", Description = "Buy", AddOrSubtract = "add" };
            db.AddRange(account, other, security, unused, buy);
            await db.SaveChangesAsync();
            // The second transaction uses a type id 99 past the only type seeded, so no type
            // matches it; the third belongs to the other account and to the security VTI's account
            // never trades.
            db.SecurityTrans.AddRange(
                new SecurityTran { AccountId = account.Id, SecurityId = security.Id, TranTypeId = buy.Id, TranDate = new DateTime(2024, 1, 2), Quantity = 10, Price = 200, MarketValue = 2000 },
                new SecurityTran { AccountId = account.Id, SecurityId = security.Id, TranTypeId = buy.Id + 99, TranDate = new DateTime(2024, 3, 4), Quantity = 1, Price = 210, MarketValue = 210 },
                new SecurityTran { AccountId = other.Id, SecurityId = unused.Id, TranTypeId = buy.Id, TranDate = new DateTime(2024, 2, 3), Quantity = 5, Price = 70, MarketValue = 350 });
            await db.SaveChangesAsync();
            (accountId, otherAccountId, securityId) = (account.Id, other.Id, security.Id);
        });
        var client = factory.CreateClient();

        var trans = await client.GetFromJsonAsync<JsonElement[]>("/api/SecurityTran");
        // Expected order is TranDate descending (2024-03-04, 2024-02-03, 2024-01-02), so trans[2]
        // is the first buy and trans[0] the one with the unmatched type.
        Assert.Equal(new[] { "2024-03-04T00:00:00", "2024-02-03T00:00:00", "2024-01-02T00:00:00" }, trans.Select(t => t.GetProperty("tranDate").GetString()));
        Assert.Equal("Brokerage", trans[2].GetProperty("accountDescription").GetString());
        Assert.Equal("Total Market", trans[2].GetProperty("securityDescription").GetString());
        Assert.Equal("Buy", trans[2].GetProperty("tranTypeDescription").GetString());
        // The unmatched type still comes back with the description Unknown and an addOrSubtract of
        // add, rather than failing the request.
        Assert.Equal("Unknown", trans[0].GetProperty("tranTypeDescription").GetString());
        Assert.Equal("add", trans[0].GetProperty("addOrSubtract").GetString());

        var accounts = await client.GetFromJsonAsync<JsonElement[]>("/api/SecurityTran/Accounts");
        // Both accounts come back ordered by description, although Brokerage was added first.
        Assert.Equal(new[] { "Adviser", "Brokerage" }, accounts.Select(a => a.GetProperty("description").GetString()));

        // Only VTI is expected: BND has a transaction only in the other account, so the list holds
        // securities traded in the requested account, with Description exposed as name.
        var securities = await client.GetFromJsonAsync<JsonElement[]>($"/api/SecurityTran/SwapUtility/Securities/{accountId}");
        var only = Assert.Single(securities);
        Assert.Equal(securityId, only.GetProperty("id").GetInt32());
        Assert.Equal("VTI", only.GetProperty("symbol").GetString());
        Assert.Equal("Total Market", only.GetProperty("name").GetString());
    }
}
