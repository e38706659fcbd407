/*
 * Checks how FinTranFast grid rows become FinTran journal rows through the convert endpoint, and
 * checks the pay master endpoints of a portfolio. Each grid column DataNN stands for that day of
 * the entry month. Each journal row links back to its grid row, and a second conversion of the
 * same month updates or deletes those rows instead of adding new ones. The second test makes the
 * database refuse one insert with a trigger; conversion then reports a count of failures and keeps
 * the rows that succeeded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using Xunit;

namespace portBE.Tests;

public class PayAndFinTranTests
{
    [Fact]
    public async Task ConvertTurnsGridRowsIntoJournalRowsAndKeepsThemInStep()
    {
        using var factory = new SqliteFactory();
        int accountId = 0, gridId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var account = new Account { Description = "Checking", PortfolioId = 1 };
            var groceries = new FinCatg { Description = "Groceries", PortfolioId = 1, Active = true, FinTranTypeId = 2 };
            db.AddRange(account, groceries);
            await db.SaveChangesAsync();
            // A February 2024 grid row with 100 in column 01 and 50 in column 05; every other
            // column is left unset.
            var grid = new FinTranFast { PortfolioId = 1, AccountId = account.Id, FinCatgId = groceries.Id, EntryMonth = 2, EntryYear = 2024, Data01 = 100, Data05 = 50 };
            db.Add(grid);
            await db.SaveChangesAsync();
            (accountId, gridId) = (account.Id, grid.Id);
        });
        var client = factory.CreateClient();
        // The route parts are portfolio 1, the account, month 2 and year 2024.
        var route = $"/api/FinTranFast/convert/1/{accountId}/2/2024";

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync(route, true)).StatusCode);
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var rows = await db.FinTrans.OrderBy(f => f.TranDate).ToListAsync();
            // Column 01 becomes 1 Feb and column 05 becomes 5 Feb, each carrying that column's
            // amount.
            Assert.Equal(new[] { new DateTime(2024, 2, 1), new DateTime(2024, 2, 5) }, rows.Select(r => r.TranDate));
            Assert.Equal(new[] { 100m, 50m }, rows.Select(r => r.Amount));
            // Both rows take the category's FinTranTypeId of 2 and point back at the grid row.
            Assert.All(rows, r => Assert.Equal((2, gridId), (r.FinTranTypeId, r.FinTranFastId.Value)));
            // The description names the category and the source column.
            Assert.Equal("Fast Entry - Groceries (Data 05)", rows[1].Description);

            // Changes column 01 to 120 and clears column 05 to 0 before converting again.
            var grid = await db.FinTranFasts.FindAsync(gridId);
            (grid.Data01, grid.Data05) = (120, 0);
            await db.SaveChangesAsync();
        });

        var second = await client.PostAsJsonAsync(route, true);
        var details = (await second.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("details");
        // The changed cell updates its row, the zeroed cell deletes its row, and nothing new is
        // inserted.
        Assert.Equal((0, 1, 1), (details.GetProperty("inserted").GetInt32(), details.GetProperty("updated").GetInt32(), details.GetProperty("deleted").GetInt32()));
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var row = Assert.Single(await db.FinTrans.ToListAsync());
            // The row that is left is the 1 Feb one, now at 120.
            Assert.Equal((new DateTime(2024, 2, 1), 120m), (row.TranDate, row.Amount));
        });
    }

    [Fact]
    public async Task ConvertReportsAnEntryThatFailsAndStillConvertsTheRest()
    {
        using var factory = new SqliteFactory();
        int accountId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            var account = new Account { Description = "Checking", PortfolioId = 1 };
            var rent = new FinCatg { Description = "Rent", PortfolioId = 1, Active = true, FinTranTypeId = 2 };
            var fuel = new FinCatg { Description = "Fuel", PortfolioId = 1, Active = true, FinTranTypeId = 2 };
            db.AddRange(account, rent, fuel);
            await db.SaveChangesAsync();
            // The database refuses the rent row, as a failing insert on the server would
            await db.Database.ExecuteSqlRawAsync("CREATE TRIGGER RefuseRent BEFORE INSERT ON FinTran WHEN NEW.Description LIKE '%Rent%' BEGIN SELECT RAISE(ABORT, 'refused'); END");
            // Generated descriptions carry the category name, as the first test shows, so only the
            // rent row matches the trigger's LIKE.
            db.Add(new FinTranFast { PortfolioId = 1, AccountId = account.Id, FinCatgId = rent.Id, EntryMonth = 3, EntryYear = 2024, Data01 = 900 });
            await db.SaveChangesAsync();
            // Fuel puts 40 in column 02 of the same March grid.
            db.Add(new FinTranFast { PortfolioId = 1, AccountId = account.Id, FinCatgId = fuel.Id, EntryMonth = 3, EntryYear = 2024, Data02 = 40 });
            await db.SaveChangesAsync();
            accountId = account.Id;
        });

        var response = await factory.CreateClient().PostAsJsonAsync($"/api/FinTranFast/convert/1/{accountId}/3/2024", true);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Rent's row fails and fuel's still converts, so 1 of 2 entries is reported as failed.
        Assert.Equal("Conversion failed for 1 of 2 entries", body.GetProperty("message").GetString());
        // Only fuel's 40 is left in FinTran.
        await factory.WithContext<ApplicationDbContext>(async db =>
            Assert.Equal(40m, Assert.Single(await db.FinTrans.ToListAsync()).Amount));
    }

    [Fact]
    public async Task PayMastersOfAPortfolioAndTheirExpenseCategories()
    {
        using var factory = new SqliteFactory();
        int payMasterId = 0, finCatgId = 0;
        await factory.WithContext<ApplicationDbContext>(async db =>
        {
            // The portfolio is the first row of an empty database, which the hard-coded
            // PortfolioId 1 and the /portfolio/1 route rely on.
            var portfolio = new Portfolio { Description = "Home", Active = true };
            var checking = new Account { Description = "Checking", PortfolioId = 1 };
            var taxes = new FinCatg { Description = "Taxes", PortfolioId = 1, Active = true };
            db.AddRange(portfolio, checking, taxes);
            await db.SaveChangesAsync();
            var active = new PayMaster { PortfolioId = portfolio.Id, Description = "Acme", GrossPayAccountId = checking.Id, NetPayAccount1Id = checking.Id };
            // The retired pay master has Active set to false; the other leaves Active unset, and
            // only that one is listed below.
            var retired = new PayMaster { PortfolioId = portfolio.Id, Description = "Old job", Active = false, GrossPayAccountId = checking.Id, NetPayAccount1Id = checking.Id };
            db.AddRange(active, retired);
            await db.SaveChangesAsync();
            (payMasterId, finCatgId) = (active.Id, taxes.Id);
        });
        var client = factory.CreateClient();

        var payMasters = await client.GetFromJsonAsync<JsonElement[]>("/api/PayMaster/portfolio/1");
        var acme = Assert.Single(payMasters);
        // The listed pay master embeds its gross pay account.
        Assert.Equal("Checking", acme.GetProperty("grossPayAccount").GetProperty("description").GetString());

        var categories = $"/api/PayMaster/{payMasterId}/expense-categories";
        var category = new { payMasterId, finCatgId, description = "Federal tax", categoryType = "Tax", isPreTax = false, isPostTax = true, active = true, sortOrder = 1 };
        // The route names a different pay master from the body, so the create is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/PayMaster/{payMasterId + 1}/expense-categories", category)).StatusCode);
        var added = await client.PostAsJsonAsync(categories, category);
        Assert.Equal(HttpStatusCode.Created, added.StatusCode);
        var body = await added.Content.ReadFromJsonAsync<JsonElement>();
        // The created category comes back with its FinCatg embedded.
        Assert.Equal("Taxes", body.GetProperty("finCatg").GetProperty("description").GetString());
        var id = body.GetProperty("id").GetInt32();

        var changed = new { id, payMasterId, finCatgId, description = "State tax", categoryType = "Tax", isPreTax = false, isPostTax = true, active = true, sortOrder = 2 };
        // Updates go through the expense-categories/{id} route, which leaves out the pay master
        // id.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/PayMaster/expense-categories/{id}", changed)).StatusCode);
        var listed = Assert.Single(await client.GetFromJsonAsync<JsonElement[]>(categories));
        Assert.Equal("State tax", listed.GetProperty("description").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/PayMaster/expense-categories/{id}")).StatusCode);
        Assert.Empty(await client.GetFromJsonAsync<JsonElement[]>(categories));
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/PayMaster/expense-categories/{id}")).StatusCode);
    }
}
