/*
 * Covers four areas through the HTTP API on SQLite in-memory hosts: which securities an account
 * holds and which are available to it, one inflation index per year, bank transactions read per
 * signed-in user, and a SimpleFIN sync that imports through a fake HTTP handler. Data is seeded
 * with WithContext before any request. The sync test layers an HttpClient handler over the SQLite
 * factory with WithWebHostBuilder, and both hosts share the same named in-memory databases.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using portBE.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using portBE.Models;
using Xunit;

namespace portBE.Tests;

public class DividendInflationAccTransTests
{
    [Fact]
    public async Task HeldAndAvailableSecuritiesOfAnAccount()
    {
        using var factory = new SqliteFactory();
        int accountId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var account = new Account { Description = "Brokerage", PortfolioId = 1 };
            var held = new Security { Symbol = "VTI", Description = "Total Market" };
            var sold = new Security { Symbol = "BND", Description = "Bonds" };
            var never = new Security { Symbol = "AAPL", Description = "Apple" };
            db.AddRange(account, held, sold, never);
            await db.SaveChangesAsync();
            // VTI is held at quantity 10, BND sits in this account at quantity 0, and AAPL is held
            // only by another account id.
            db.Positions.AddRange(
                new Position { AccountId = account.Id, SecurityId = held.Id, Quantity = 10 },
                new Position { AccountId = account.Id, SecurityId = sold.Id, Quantity = 0 },
                new Position { AccountId = account.Id + 1, SecurityId = never.Id, Quantity = 3 });
            await db.SaveChangesAsync();
            accountId = account.Id;
        });
        var client = factory.CreateClient();

        // Only a positive quantity in this account counts as held, so only VTI comes back, with
        // its Description under name.
        var heldList = await client.GetFromJsonAsync<JsonElement[]>($"/api/DividendTran/account/{accountId}/held-securities/2024");
        Assert.Equal(new[] { "VTI" }, heldList.Select(s => s.GetProperty("symbol").GetString()));
        Assert.Equal("Total Market", heldList[0].GetProperty("name").GetString());

        var available = await client.GetFromJsonAsync<JsonElement[]>($"/api/DividendTran/account/{accountId}/available-securities");
        // A zero position and a position in another account both leave a security available; the
        // expected order, AAPL before BND, is symbol order.
        Assert.Equal(new[] { "AAPL", "BND" }, available.Select(s => s.GetProperty("symbol").GetString()));
    }

    [Fact]
    public async Task InflationIndexKeepsOneEntryAYear()
    {
        using var factory = new SqliteFactory();
        await factory.WithContext<ApplicationDbContext>(_ => Task.CompletedTask);
        var client = factory.CreateClient();

        var created = await client.PostAsJsonAsync("/api/InflationIndex", new { year = 2023, indexValue = 304.7m });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        // A second index for 2023 is refused while the first one exists.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/InflationIndex", new { year = 2023, indexValue = 1m })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/InflationIndex/{id}", new { id, year = 2023, indexValue = 305.1m })).StatusCode);
        var byYear = await client.GetFromJsonAsync<JsonElement>("/api/InflationIndex/year/2023");
        Assert.Equal(305.1m, byYear.GetProperty("indexValue").GetDecimal());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/InflationIndex/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/InflationIndex/year/2023")).StatusCode);
    }

    [Fact]
    public async Task BankTransactionsAccountsAndSummaryOfAUser()
    {
        using var factory = new SqliteFactory();
        int userId = 0, otherId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var user = new UserInfo { Description = "ann", Active = true };
            var other = new UserInfo { Description = "bob", Active = true };
            db.AddRange(user, other);
            await db.SaveChangesAsync();
            // Builds a bank row for a user on a day of May 2024; ann gets accounts 111 and 222,
            // and bob gets only 333.
            AccTrans Tran(UserInfo u, string number, int day, decimal amount) =>
                new() { UserInfoId = u.Id, AccountNumber = number, AccountName = $"Bank {number}", PostedDate = new DateTime(2024, 5, day), Amount = amount, Description = "card", ImportedAt = DateTime.UtcNow };
            db.AccTrans.AddRange(Tran(user, "111", 1, -20), Tran(user, "111", 10, -30), Tran(user, "222", 20, 500), Tran(other, "333", 10, 5));
            await db.SaveChangesAsync();
            (userId, otherId) = (user.Id, other.Id);
        });
        var client = factory.CreateClientSignedInAs(userId);
        // The user id in the path must be the signed-in user's, so bob's id is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"/api/AccTrans/transactions/{otherId}")).StatusCode);

        var transactions = await client.GetFromJsonAsync<JsonElement[]>($"/api/AccTrans/transactions/{userId}?fromDate=2024-05-05&toDate=2024-05-31");
        // The date range drops ann's 1 May row, leaving 10 May at -30 and 20 May at 500, which are
        // expected newest first.
        Assert.Equal(new[] { 500m, -30m }, transactions.Select(t => t.GetProperty("amount").GetDecimal()));

        var accounts = await client.GetFromJsonAsync<JsonElement[]>($"/api/AccTrans/accounts/{userId}");
        // The test sorts the numbers itself, so the server's order is not checked.
        Assert.Equal(new[] { "111", "222" }, accounts.Select(a => a.GetProperty("accountNumber").GetString()).OrderBy(n => n));

        var summary = await client.GetFromJsonAsync<JsonElement[]>($"/api/AccTrans/summary/{userId}");
        var first = summary.Single(s => s.GetProperty("accountNumber").GetString() == "111");
        Assert.Equal(2, first.GetProperty("totalTransactions").GetInt32());
        // Account 111 sums -20 + -30 = -50 over its two rows, and its latest posted date is 10
        // May.
        Assert.Equal(-50m, first.GetProperty("totalAmount").GetDecimal());
        Assert.Equal("2024-05-10T00:00:00", first.GetProperty("lastTransaction").GetString());
    }

    [Fact]
    public async Task SyncExchangesTheSetupTokenOnceAndImportsEachTransactionOnce()
    {
        var bridge = new SimplefinBridge();
        using var sqlite = new SqliteFactory();
        // The derived factory reruns SqliteFactory's setup, so it reaches the same in-memory
        // databases, and it routes the default named HttpClient to the bridge below.
        using var factory = sqlite.WithWebHostBuilder(b => b.ConfigureServices(services =>
            services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => bridge)));
        int userId = 0;
        await sqlite.WithContext<ApplicationDbContext>(async db =>
        {
            var user = new UserInfo { Description = "ann", Active = true, SimplefinToken = "setup-1" };
            db.UserInfos.Add(user);
            await db.SaveChangesAsync();
            userId = user.Id;
        });
        var client = factory.CreateClientSignedInAs(userId);

        // The bridge lists three transactions, two of them identical coffee rows, and the first
        // sync imports all three.
        var first = await client.PostAsync($"/api/AccTrans/sync/{userId}", null);
        Assert.Equal("Successfully synced 3 transactions", await first.Content.ReadAsStringAsync());
        var second = await client.PostAsync($"/api/AccTrans/sync/{userId}", null);
        // The second sync gets the same three transactions and imports none of them again.
        Assert.Equal("Successfully synced 0 transactions", await second.Content.ReadAsStringAsync());
        // The access token kept from the first exchange is reused, so only one call reaches
        // /access.
        Assert.Equal(1, bridge.Exchanges);

        var summary = (await client.GetFromJsonAsync<JsonElement[]>($"/api/AccTrans/summary/{userId}")).Single();
        Assert.Equal(3, summary.GetProperty("totalTransactions").GetInt32());
        // -4.50 - 4.50 + 1000 = 991, which shows that both identical coffee rows were kept.
        Assert.Equal(991m, summary.GetProperty("totalAmount").GetDecimal());
    }

    // SimpleFIN's bridge as the sync uses it: a setup token is exchanged once for an access token, which lists the accounts
    private class SimplefinBridge : HttpMessageHandler
    {
        /// <summary>
        /// Counts calls to /access; a second call is answered with 403 and also fails the count
        /// check in the sync test.
        /// </summary>
        public int Exchanges;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var auth = request.Headers.Authorization;
            // On /access, only the first call is accepted, and only with setup-1: in base64 as the
            // parameter; any other path needs Bearer access-1.
            var ok = request.RequestUri.AbsolutePath == "/access"
                ? ++Exchanges == 1 && auth.Parameter == Convert.ToBase64String(Encoding.ASCII.GetBytes("setup-1:"))
                : auth.Scheme == "Bearer" && auth.Parameter == "access-1";
            var body = request.RequestUri.AbsolutePath == "/access"
                ? "{\"access_token\":\"access-1\"}"
                : "[{\"id\":\"111\",\"name\":\"Checking\",\"transactions\":[" +
                  "{\"posted\":\"2024-05-01T00:00:00\",\"amount\":-4.50,\"description\":\"coffee\"}," +
                  "{\"posted\":\"2024-05-01T00:00:00\",\"amount\":-4.50,\"description\":\"coffee\"}," +
                  "{\"posted\":\"2024-05-02T00:00:00\",\"amount\":1000,\"description\":\"salary\"}]}]";
            // A failed check keeps the same body but answers 403.
            return Task.FromResult(new HttpResponseMessage(ok ? HttpStatusCode.OK : HttpStatusCode.Forbidden) { Content = new StringContent(body) });
        }
    }
}
