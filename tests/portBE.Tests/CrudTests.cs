/*
 * RoundTrip holds the shared sequence of calls, and each test supplies only a route and the
 * bodies. Each run builds its own factory, and so gets its own empty database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using portBE.Data;
using Xunit;

namespace portBE.Tests;

// Create, get, update, delete through a controller on SQLite; 404 for a missing id; 400 on an id mismatch
public class CrudTests
{
    /// <summary>
    /// created is the POST body, changed builds the PUT body for a given id, and changedField must
    /// read back as changedValue after the update.
    /// </summary>
    internal static async Task RoundTrip(string route, object created, Func<int, object> changed, string changedField, string changedValue)
    {
        using var factory = new SqliteFactory();
        // Creates the tables before the first request.
        await factory.WithContext<ApplicationDbContext>(_ => Task.CompletedTask);
        var client = factory.CreateClient();

        var post = await client.PostAsJsonAsync(route, created);
        Assert.Equal(HttpStatusCode.Created, post.StatusCode);
        var id = (await post.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        // The Location header must point at the new row's by-id route, for example
        // /api/AssetType/1.
        Assert.EndsWith($"{route}/{id}", post.Headers.Location!.ToString());

        // The body names id while the path names id + 1, so the mismatch check must refuse the
        // request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{route}/{id + 1}", changed(id))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"{route}/{id}", changed(id))).StatusCode);
        var got = await client.GetFromJsonAsync<JsonElement>($"{route}/{id}");
        Assert.Equal(changedValue, got.GetProperty(changedField).GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{route}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{route}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{route}/{id}")).StatusCode);
        // Once the row is gone, a PUT whose ids match answers 404, not 400.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"{route}/{id}", changed(id))).StatusCode);
    }

    [Fact]
    public Task GenericControllerCrud() =>
        RoundTrip("/api/AssetType", new { description = "Equity" },
            id => new { id, description = "Fixed Income" }, "description", "Fixed Income");

    // A two-column key has no GetById link: 201 with the saved row
    [Fact]
    public async Task CreateWithCompositeKey()
    {
        using var factory = new SqliteFactory();
        await factory.WithContext<ApplicationDbContext>(_ => Task.CompletedTask);
        var client = factory.CreateClient();

        var post = await client.PostAsJsonAsync("/api/PositionBuffer", new { accountNumber = "Z123", symbol = "SCHD", quantity = 100, averageCost = 70 });
        Assert.Equal(HttpStatusCode.Created, post.StatusCode);
        // The composite-key row is found through the list endpoint.
        Assert.Contains("\"symbol\":\"SCHD\"", await client.GetStringAsync("/api/PositionBuffer"));
    }

    /// <summary>
    /// The update body also sends isCashEquivalent alongside the changed description.
    /// </summary>
    [Fact]
    public Task SecurityCrud() =>
        RoundTrip("/api/Security", new { symbol = "VTI", description = "Total Market" },
            id => new { id, symbol = "VTI", description = "Total Stock Market", isCashEquivalent = false },
            "description", "Total Stock Market");
}
