/*
 * Exposes HTTP endpoints under api/Database for diagnosing and maintaining the application
 * database: a status report, a forced reinitialization and a stored-procedure count. The status
 * report probes environment variables, config files, the database connection and SQL script
 * folders. Database work is delegated to the injected initialization service and EF Core context;
 * the endpoints share no state beyond these injected services. Every endpoint catches exceptions,
 * logs them and turns them into a 500 response whose body carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Services;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DatabaseController : ControllerBase
    {
        private readonly DatabaseInitializationService _dbInitService;
        private readonly ApplicationDbContext _context;
        private readonly ILogger<DatabaseController> _logger;
        private readonly IWebHostEnvironment _env;

        public DatabaseController(
            DatabaseInitializationService dbInitService,
            ApplicationDbContext context,
            ILogger<DatabaseController> logger,
            IWebHostEnvironment env)
        {
            _dbInitService = dbInitService;
            _context = context;
            _logger = logger;
            _env = env;
        }

        [HttpGet("status")]
        public async Task<ActionResult> GetDatabaseStatus()
        {
            // The anonymous object fixes the response shape up front. Each later check replaces it
            // with a modified copy through a with-expression, so fields keep these defaults
            // (false, 0, empty strings) when a check fails or finds nothing.
            try
            {
                // Check if backend is accessible
                var status = new
                {
                    backendRunning = true,
                    timestamp = DateTime.UtcNow,
                    environment = _env.EnvironmentName,
                    isDesktopMode = Environment.GetEnvironmentVariable("PORTMAIN_DESKTOP") == "1",
                    dataDirectory = Environment.GetEnvironmentVariable("PORTMAIN_DATA_DIR"),
                    contentRoot = _env.ContentRootPath,
                    baseDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    configFilesFound = new List<string>(),
                    canConnectToDatabase = false,
                    storedProcedureCount = 0,
                    databaseName = "",
                    serverVersion = "",
                    sqlScriptsFound = false,
                    sqlScriptsPath = ""
                };

                // Check for config files
                var configFiles = new List<string>();
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Only these three names are probed, and only in the application base directory,
                // not the content root; the response lists the file names found, not full paths.
                var possibleConfigFiles = new[] { "appsettings.json", "appsettings.Desktop.json", "appsettings.Development.json" };
                
                foreach (var file in possibleConfigFiles)
                {
                    var path = Path.Combine(baseDir, file);
                    if (System.IO.File.Exists(path))
                    {
                        configFiles.Add(file);
                    }
                }

                status = status with { configFilesFound = configFiles };

                // Check database connection
                try
                {
                    // Any exception in this block is logged as a warning and swallowed. A database
                    // that is down therefore still yields a 200 response, with the connection
                    // fields left at their defaults.
                    var canConnect = await _context.Database.CanConnectAsync();
                    // The connection is explicitly opened before the database name and server
                    // version are read from it below.
                    await _context.Database.OpenConnectionAsync();
                    var procCount = await _dbInitService.GetStoredProcedureCountAsync();
                    
                    status = status with 
                    { 
                        canConnectToDatabase = canConnect,
                        storedProcedureCount = procCount,
                        databaseName = _context.Database.GetDbConnection().Database,
                        serverVersion = _context.Database.GetDbConnection().ServerVersion
                    };
                }
                catch (Exception dbEx)
                {
                    _logger.LogWarning(dbEx, "Could not connect to database");
                }

                // Check for SQL scripts
                var sqlPaths = new[]
                {
                    Path.Combine(_env.ContentRootPath, "SQL"),
                    Path.Combine(_env.ContentRootPath, "..", "SQL"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQL"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "SQL")
                };

                // Array order decides which folder is reported when several exist: content root,
                // its parent, base directory, then its parent. Path.Combine does not collapse
                // "..", so a parent match is reported with the ".." segment, for example
                // contentRoot/../SQL.
                var foundSqlPath = sqlPaths.FirstOrDefault(p => Directory.Exists(p));
                if (foundSqlPath != null)
                {
                    status = status with 
                    { 
                        sqlScriptsFound = true,
                        sqlScriptsPath = foundSqlPath
                    };
                }

                return Ok(status);
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the guarded database probe, such as errors
                // while checking files or directories.
                _logger.LogError(ex, "Error getting database status");
                return StatusCode(500, new { message = "Error: " + ex.Message });
            }
        }

        [HttpPost("reinitialize")]
        public async Task<ActionResult> ReinitializeDatabase()
        {
            try
            {
                _logger.LogInformation("Manual database reinitialization requested");
                
                // A false result means initialization finished but reported errors, which maps to
                // a 500 with a generic message; a thrown exception instead maps to a 500 carrying
                // the exception's own message.
                var success = await _dbInitService.InitializeDatabaseAsync(forceReinitialize: true);
                
                if (success)
                {
                    return Ok(new { message = "Database reinitialized successfully" });
                }
                
                return StatusCode(500, new { message = "Database initialization completed with errors. Check logs." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during manual database reinitialization");
                return StatusCode(500, new { message = "Error: " + ex.Message });
            }
        }

        [HttpGet("check-procedures")]
        public async Task<ActionResult> CheckProcedures()
        {
            try
            {
                // Returns the same count that the status endpoint reports, without the connection
                // and file checks. Unlike there, a database failure here produces a 500 rather
                // than a default of zero.
                var count = await _dbInitService.GetStoredProcedureCountAsync();
                return Ok(new { storedProcedureCount = count });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking stored procedures");
                return StatusCode(500, new { message = "Error: " + ex.Message });
            }
        }
    }
}
