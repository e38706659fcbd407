using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using portBE.Data;

namespace portBE.Tests;

// The program as it starts, without database initialisation at start-up (no SQL Server here)
internal class PortBEFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DatabaseInitialization:SkipAutoInitialization", "true");
        builder.UseEnvironment("Testing");
    }
}

// The program with ApplicationDbContext and AuthDbContext on SQLite in-memory, tables from the EF model
internal class SqliteFactory : PortBEFactory
{
    private readonly SqliteConnection _appConnection = new("DataSource=:memory:");
    private readonly SqliteConnection _authConnection = new("DataSource=:memory:");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        _appConnection.Open();
        _authConnection.Open();
        builder.ConfigureServices(services =>
        {
            services.RemoveAll<DbContextOptions<ApplicationDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<ApplicationDbContext>>();
            services.RemoveAll<DbContextOptions<AuthDbContext>>();
            services.RemoveAll<IDbContextOptionsConfiguration<AuthDbContext>>();
            services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(_appConnection));
            services.AddDbContext<AuthDbContext>(o => o.UseSqlite(_authConnection));
        });
    }

    // Runs work against the program's own ApplicationDbContext, tables created first
    public async Task WithContext(Func<ApplicationDbContext, Task> work)
    {
        using var scope = Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        await context.Database.EnsureCreatedAsync();
        await work(context);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _appConnection.Dispose();
        _authConnection.Dispose();
    }
}
