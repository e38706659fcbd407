using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using portBE.Data;

namespace portBE.Tests;

// The program as it starts, without database initialisation at start-up (no SQL Server here)
internal class PortBEFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Without this, start-up would initialise the database, which needs SQL Server.
        builder.UseSetting("DatabaseInitialization:SkipAutoInitialization", "true");
        builder.UseEnvironment("Testing");
    }
}

// The program with ApplicationDbContext and AuthDbContext on SQLite in-memory, tables from the EF model
internal class SqliteFactory : PortBEFactory
{
    // Named in-memory databases, kept alive by an open connection each
    private readonly string _appDatabase = $"Data Source=app{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
    /// <summary>
    /// A new Guid per factory keeps each test's data apart.
    /// </summary>
    private readonly string _authDatabase = $"Data Source=auth{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
    private readonly SqliteConnection _appConnection;
    private readonly SqliteConnection _authConnection;

    public SqliteFactory()
    {
        _appConnection = new SqliteConnection(_appDatabase);
        _authConnection = new SqliteConnection(_authDatabase);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // A shared-cache memory database lasts only while a connection is open. These stay open
        // until Dispose, so tables persist across requests and scopes.
        _appConnection.Open();
        _authConnection.Open();
        builder.ConfigureServices(services =>
        {
            // The configuration registrations go too. Removing only the options would leave the
            // program's own provider setup to be applied as well.
            services.RemoveAll<DbContextOptions<ApplicationDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<ApplicationDbContext>>();
            services.RemoveAll<DbContextOptions<AuthDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<AuthDbContext>>();
            services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(_appDatabase));
            services.AddDbContext<AuthDbContext>(o => o.UseSqlite(_authDatabase));
        });
    }

    // Runs work against one of the program's own contexts, tables created first
    public async Task WithContext<TContext>(Func<TContext, Task> work) where TContext : DbContext
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Creates only TContext's tables, from its model.
        await context.Database.EnsureCreatedAsync();
        await work(context);
    }

    protected override void Dispose(bool disposing)
    {
        // The host stops first, so no request runs after the databases go away.
        base.Dispose(disposing);
        _appConnection.Dispose();
        _authConnection.Dispose();
    }
}

internal static class SignIn
{
    // A client carrying the cookie that login issues to the user (login itself runs CheckUser on SQL Server)
    public static HttpClient CreateClientSignedInAs(this WebApplicationFactory<Program> factory, int userId)
    {
        // This is the host's own options instance, so the cookie name and protector match what the
        // host validates.
        var cookie = factory.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(CookieAuthenticationDefaults.AuthenticationScheme);
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, CookieAuthenticationDefaults.AuthenticationScheme));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("Cookie", $"{cookie.Cookie.Name}={cookie.TicketDataFormat.Protect(new AuthenticationTicket(user, CookieAuthenticationDefaults.AuthenticationScheme))}");
        return client;
    }
}
