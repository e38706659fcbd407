/*
 * Builds and runs the web host, with the --desktop flag deciding most of the wiring: the listening
 * interface, the CORS origins and where both database contexts get their connection strings. It
 * then registers JSON date and enum handling, application services, cookie authentication and
 * SignalR. Unless configuration skips it, database initialization runs in its own scope before the
 * middleware pipeline is set up and the host starts. The two converters at the end fix the wire
 * format of DateTime and DateOnly values for every controller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Diagnostics;
using portBE.Data;
using portBE.Services;

internal class Program
{
    /// <summary>
    /// Main is async so that the awaited initialization finishes before app.Run starts accepting
    /// requests.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // HttpLoggingFields.All covers request and response headers and bodies.
        builder.Services.AddHttpLogging(o => o.LoggingFields = Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.All);

        // Desktop mode configuration (for Tauri)
        var isDesktopMode = args.Contains("--desktop");
        // Captured once and reused later, both when picking the main connection string and inside
        // the error handler.
        var isDevelopment = builder.Environment.IsDevelopment();

        // Configure Kestrel URL
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            if (isDesktopMode)
            {
                // Loopback binding accepts connections only from the same machine; the other
                // branch listens on every interface on the same port.
                serverOptions.Listen(System.Net.IPAddress.Loopback, 6001);
                Console.WriteLine("Desktop mode: Listening on localhost:6001");
            }
            else
            {
                // Listen on all interfaces (0.0.0.0) for Docker deployment
                serverOptions.Listen(System.Net.IPAddress.Any, 6001);
            }
        });

        // Add CORS configuration (before building the app)
        var corsOrigin = builder.Configuration.GetValue<string>("Cors:Origin") ?? "";
        // The policy name must match the UseCors call further down, or no CORS headers are sent.
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowSpecificOrigin",
                builder =>
                {
                    // AllowCredentials lets the browser send the auth cookie cross-origin, and
                    // ASP.NET Core allows it only together with explicit origins, which is why
                    // both branches list them.
                    if (isDesktopMode)
                    {
                        // Desktop mode: Allow localhost origins and Tauri-specific origins
                        builder.WithOrigins(
                                "tauri://localhost",
                                "http://tauri.localhost",
                                "https://tauri.localhost",
                                "http://localhost:3000" // Allow dev server in desktop mode
                            )
                            .AllowAnyHeader()
                            .AllowAnyMethod()
                            .AllowCredentials();
                    }
                    else
                    {
                        // Docker/Web mode: Only allow configured origin
                        builder.WithOrigins(corsOrigin)
                            .AllowAnyHeader()
                            .AllowAnyMethod()
                            .AllowCredentials();
                    }
                });
        });

        builder.Services.AddControllers()
                .AddJsonOptions(options =>
                {
                    // Reading ignores property-name case, so "securityId" and "SecurityId" bind
                    // alike, while writing turns LastUpdated into lastUpdated.
                    options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
                    options.JsonSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
                    // Enums travel as their names rather than their numbers, in both directions.
                    options.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                    // Only ignore null values when writing (serialization to client)
                    // But still require the field to be present in the request
                    options.JsonSerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;

                    options.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                    // These converters replace the default ISO handling for every DateOnly and
                    // DateTime in controller JSON.
                    options.JsonSerializerOptions.Converters.Add(new DateOnlyJsonConverter());

                    options.JsonSerializerOptions.Converters.Add(new DateTimeJsonConverter());
                });

        // The options callback runs when a context is resolved, not at registration, so a missing
        // connection string throws on first use, such as during startup initialization.
        builder.Services.AddDbContext<AuthDbContext>(options =>
        {
            string? connectionString;
            if (isDesktopMode)
            {
                // Desktop mode: Use LocalDB with file path
                var dataPath = Environment.GetEnvironmentVariable("PORTMAIN_DATA_DIR")
                    ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PortMain");
                // With PORTMAIN_DATA_DIR unset, this resolves to
                // LocalApplicationData\PortMain\Data\PortMainDB.mdf.
                var dataDir = System.IO.Path.Combine(dataPath, "Data");
                var mdfPath = System.IO.Path.Combine(dataDir, "PortMainDB.mdf");

                // Use (localdb) connection with file path
                connectionString = $"Server=(localdb)\\MSSQLLocalDB;AttachDbFilename={mdfPath};Integrated Security=true;MultipleActiveResultSets=true;TrustServerCertificate=true";
                Console.WriteLine($"Desktop mode: Using LocalDB with file at {mdfPath}");
            }
            else
            {
                // A missing AuthConnection becomes an empty string, which the check below turns
                // into an exception.
                connectionString = builder.Configuration.GetConnectionString("AuthConnection") ?? "";
            }

            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("Auth connection string is null or empty. Please check your configuration.");
            }
            options.UseSqlServer(connectionString);
        });

        // In desktop mode this builds the same .mdf path as the auth context, so both contexts
        // share one database file.
        builder.Services.AddDbContext<ApplicationDbContext>((serviceProvider, options) =>
        {
            string? connectionStringMain;
            if (isDesktopMode)
            {
                // Desktop mode: Use LocalDB with file path
                var dataPath = Environment.GetEnvironmentVariable("PORTMAIN_DATA_DIR")
                    ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PortMain");
                var dataDir = System.IO.Path.Combine(dataPath, "Data");
                var mdfPath = System.IO.Path.Combine(dataDir, "PortMainDB.mdf");

                // Use (localdb) connection with file path
                connectionStringMain = $"Server=(localdb)\\MSSQLLocalDB;AttachDbFilename={mdfPath};Integrated Security=true;MultipleActiveResultSets=true;TrustServerCertificate=true";
                Console.WriteLine($"Desktop mode: Using LocalDB with file at {mdfPath}");
            }
            else
            {
                // Outside desktop mode, the hosting environment picks between two named connection
                // strings.
                connectionStringMain = isDevelopment
                    ? builder.Configuration.GetConnectionString("DevelopmentConnection")
                    : builder.Configuration.GetConnectionString("ProductionConnection");
            }

            if (string.IsNullOrEmpty(connectionStringMain))
            {
                throw new InvalidOperationException("Connection string is null or empty. Please check your configuration.");
            }
            options.UseSqlServer(connectionStringMain);
        });

        // Besides the factory, this makes a plain HttpClient injectable, which is what
        // SimplefinService takes in its constructor.
        builder.Services.AddHttpClient();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSignalR();
        // Singletons live for the whole process, while the scoped services here get a new instance
        // per request or per created scope.
        builder.Services.AddSingleton<TwelveDataService>();
        builder.Services.AddScoped<DatabaseInitializationService>();
        builder.Services.AddScoped<SettingsService>();
        builder.Services.AddScoped<SimplefinService>();
        builder.Services.AddSingleton<SchedulerService>();
        // The OnRedirectToLogin override below answers unauthenticated requests with 401 instead
        // of redirecting to a login page.
        builder.Services.AddAuthorization();
        // Login signs the user in with a cookie; user data and bank transactions answer only that user
        builder.Services.AddAuthentication(Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options => options.Events.OnRedirectToLogin = context => { context.Response.StatusCode = 401; return Task.CompletedTask; });

        builder.Services.AddScoped<AuthService>();


        var app = builder.Build();




        // Run initialization on startup - creates database, tables, and runs SQL scripts
        var skipAutoInit = app.Configuration.GetValue<bool>("DatabaseInitialization:SkipAutoInitialization");

        // GetValue<bool> returns false when the key is absent, so initialization runs unless it is
        // explicitly turned off. The scope exists because the initializer and its context are
        // scoped, and disposing it disposes that context.
        if (!skipAutoInit)
        using (var scope = app.Services.CreateScope())
        {
            var initService = scope.ServiceProvider.GetRequiredService<DatabaseInitializationService>();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();

            try
            {
                // InitializeDatabaseAsync will:
                // 1. Ensure database and tables are created
                // 2. Run SQL scripts to create stored procedures
                await initService.InitializeDatabaseAsync(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during database initialization");
                throw; // Fail startup if DB init fails
            }
        }

        // Exception handling
        if (app.Environment.IsDevelopment())
        {
            // Development shows the full exception page; every other environment gets the JSON
            // handler below.
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler(errorApp =>
            {
                errorApp.Run(async context =>
                {
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json";
                    // The feature carries the exception that reached the handler, and it can be
                    // absent, hence the null-conditional access.
                    var exceptionDetails = context.Features.Get<IExceptionHandlerPathFeature>();
                    var ex = exceptionDetails?.Error;

                    // Log the full exception details
                    var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
                    logger.LogError(ex, "Unhandled exception occurred");

                    // This handler is installed only outside Development, so isDevelopment is
                    // false here and clients get the generic text while the details go only to the
                    // log.
                    await context.Response.WriteAsJsonAsync(new
                    {
                        status = context.Response.StatusCode,
                        message = isDevelopment
                            ? ex?.Message  // Full error message in development
                            : "An error occurred processing your request."
                    });
                });
            });
        }

        // Middleware order matters
        app.UseCors("AllowSpecificOrigin");

        // Authentication has to run before authorization so the cookie principal exists when
        // policies are checked. Both come after routing, so endpoint metadata such as [Authorize]
        // is known.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();
        // The hub runs through the same CORS policy and cookie authentication as the controllers.
        app.MapHub<portBE.Controllers.SecurityHub>("/securityHub");

        // Run blocks until the host shuts down.
        app.Run();
    }
}
/// <summary>
/// Custom JSON converter to handle DateTime in a more flexible way
/// </summary>
public class DateTimeJsonConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
{
    /// <summary>
    /// Accepts any string DateTime.Parse understands under the current culture. A JSON null read
    /// into a DateTime yields default, 0001-01-01 00:00:00.
    /// </summary>
    public override DateTime Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        if (dateString != null)
        {
            // A string carrying Z or an offset is converted to local time, with Kind set to Local.
            return DateTime.Parse(dateString);
        }
        return default;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime value, System.Text.Json.JsonSerializerOptions options)
    {
        // Fractional seconds and any offset are dropped, so 14:05:09.750 is written as T14:05:09
        // and UTC and local values look the same.
        writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm:ss"));
    }
}
/// <summary>
/// Custom JSON converter for DateOnly in yyyy-MM-dd format
/// </summary>
public class DateOnlyJsonConverter : System.Text.Json.Serialization.JsonConverter<DateOnly>
{
    /// <summary>
    /// Shared by Read and Write, so a written value reads back unchanged.
    /// </summary>
    private const string Format = "yyyy-MM-dd";

    public override DateOnly Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        if (dateString != null)
        {
            // Only the exact pattern is accepted; a value without zero padding, such as a
            // one-digit month, throws FormatException.
            return DateOnly.ParseExact(dateString, Format, null);
        }
        return default;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateOnly value, System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString(Format));
    }
}
