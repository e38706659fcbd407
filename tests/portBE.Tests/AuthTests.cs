/*
 * Drives the authentication endpoints through an in-process host: the routing of a browser tab's
 * requests to a user's own SQLite database by the X-Client-Id header, the rule that user-info
 * endpoints answer only the signed-in user, and body validation on registration. The first two
 * tests seed data through SqliteFactory.WithContext before any request. They sign in with a cookie
 * built by CreateClientSignedInAs, so no login call is made.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using portBE.Data;
using portBE.Models;
using Xunit;

namespace portBE.Tests;

public class AuthTests
{
    [Fact]
    public async Task SetClientUserPointsThatClientsRequestsAtTheUsersDatabase()
    {
        // The user's own database holds one asset type the program's database lacks
        var clientDb = Path.Combine(Path.GetTempPath(), $"client{Guid.NewGuid():N}.db");
        // The seeding connection closes at the end of this block, but the rows stay because the
        // database is a file, which the program opens later through the user's DBConnection.
        using (var seed = new SqliteConnection($"Data Source={clientDb}"))
        {
            seed.Open();
            using var command = seed.CreateCommand();
            command.CommandText = "CREATE TABLE AssetType (Id INTEGER PRIMARY KEY, Description TEXT); INSERT INTO AssetType VALUES (7, 'FromClientDb');";
            command.ExecuteNonQuery();
        }
        using var factory = new SqliteFactory();
        // Creates the program's own tables, so that the request without the header finds an
        // AssetType table, one that lacks the seeded row.
        await factory.WithContext<ApplicationDbContext>(_ => Task.CompletedTask);
        var userId = 0;
        await factory.WithContext<AuthDbContext>(async auth =>
        {
            var user = new AuthUserInfo { Description = "ann", PasswordHash = new byte[32], PasswordSalt = new byte[32], DBConnection = $"Data Source={clientDb}" };
            auth.UserInfos.Add(user);
            await auth.SaveChangesAsync();
            userId = user.Id;
        });
        var client = factory.CreateClient();

        var notSignedIn = await client.PostAsJsonAsync("/api/Auth/setClientUser", new { clientId = "tab-1", userInfoId = userId });
        Assert.Equal(HttpStatusCode.Unauthorized, notSignedIn.StatusCode);
        // The cookie is valid but names an id that no stored user has, and naming that id as the
        // target gives 404.
        var unknown = await factory.CreateClientSignedInAs(userId + 1).PostAsJsonAsync("/api/Auth/setClientUser", new { clientId = "tab-1", userInfoId = userId + 1 });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // Binds the client id tab-1 to the user's database; later requests that carry this header
        // reach it, even from the client that has no cookie.
        var known = await factory.CreateClientSignedInAs(userId).PostAsJsonAsync("/api/Auth/setClientUser", new { clientId = "tab-1", userInfoId = userId });
        Assert.Equal(HttpStatusCode.OK, known.StatusCode);

        var withHeader = new HttpRequestMessage(HttpMethod.Get, "/api/AssetType");
        withHeader.Headers.Add("X-Client-Id", "tab-1");
        Assert.Contains("FromClientDb", await (await client.SendAsync(withHeader)).Content.ReadAsStringAsync());
        // Without the header, the same client reads the program's own database.
        Assert.DoesNotContain("FromClientDb", await client.GetStringAsync("/api/AssetType"));
    }

    [Fact]
    public async Task UserInfoAnswersOnlyTheSignedInUser()
    {
        using var factory = new SqliteFactory();
        int ann = 0, bob = 0;
        // Ann holds both SimpleFIN tokens and bob holds a database connection, so the checks below
        // can tell the two users apart.
        await factory.WithContext<AuthDbContext>(async auth =>
        {
            var first = new AuthUserInfo { Description = "ann", PasswordHash = new byte[32], PasswordSalt = new byte[32], SimplefinToken = "setup-1", SimplefinAccessToken = "access-1" };
            var second = new AuthUserInfo { Description = "bob", PasswordHash = new byte[32], PasswordSalt = new byte[32], DBConnection = "Data Source=bob.db" };
            auth.UserInfos.AddRange(first, second);
            await auth.SaveChangesAsync();
            (ann, bob) = (first.Id, second.Id);
        });
        var anonymous = factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/Auth/userinfo")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"/api/Auth/userinfo/{bob}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PutAsJsonAsync($"/api/Auth/userinfo/{bob}", new { id = bob, description = "bob", active = false })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/UserInfo")).StatusCode);

        var client = factory.CreateClientSignedInAs(ann);
        var list = await client.GetFromJsonAsync<JsonElement[]>("/api/Auth/userinfo");
        Assert.Equal(new[] { "ann" }, list.Select(u => u.GetProperty("description").GetString()));
        // The update body carries a new setup token and no access token.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/Auth/userinfo/{ann}", new { id = ann, description = "ann", simplefinToken = "setup-2", active = true })).StatusCode);
        var own = await client.GetFromJsonAsync<JsonElement>($"/api/Auth/userinfo/{ann}");
        Assert.Equal("setup-2", own.GetProperty("simplefinToken").GetString());
        // The stored access token is not part of the returned JSON.
        Assert.False(own.TryGetProperty("simplefinAccessToken", out _));
        // A new setup token is exchanged afresh at the next sync
        await factory.WithContext<AuthDbContext>(async auth => Assert.Null((await auth.UserInfos.FindAsync(ann)).SimplefinAccessToken));
    }

    [Fact]
    public async Task RegisterUserRejectsAnInvalidBodyBeforeTheDatabase()
    {
        // The plain factory points no context at SQLite; the email fails validation, so 400 is
        // expected without any database work.
        using var factory = new PortBEFactory();
        var response = await factory.CreateClient().PostAsJsonAsync("/api/Auth/registerUser",
            new { description = "ann", password = "secret", passPhrase = "phrase", email = "not-an-email" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
