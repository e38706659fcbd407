using System.IO;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using portBE.Data;

namespace portBE.Services
{
    /// <summary>
    /// Creates the schema, then runs the script folders on every startup, so each script must be
    /// safe to run again on an existing database.
    /// </summary>
    public class DatabaseInitializationService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<DatabaseInitializationService> _logger;
        private readonly string _sqlScriptsPath;

        public DatabaseInitializationService(ApplicationDbContext context, ILogger<DatabaseInitializationService> logger, IWebHostEnvironment env)
        {
            _context = context;
            _logger = logger;

            // Resolve SQL path relative to application directory or content root
            // This handles both development (runtime/) and production (publish/) scenarios
            var possiblePaths = new[]
            {
                Path.Combine(env.ContentRootPath, "SQL"), // publish/SQL or runtime/SQL
                Path.Combine(env.ContentRootPath, "..", "SQL"), // ../SQL (for development with runtime/ dir)
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQL"), // Same dir as exe + SQL
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "SQL") // Parent of app dir + SQL
            };

            // The first existing folder wins. If none exists, the first candidate is kept, so
            // RunSqlScriptsAsync logs and skips scripts rather than throwing.
            _sqlScriptsPath = possiblePaths.FirstOrDefault(p => Directory.Exists(p)) ?? possiblePaths[0];
            _logger.LogInformation($"SQL scripts path: {_sqlScriptsPath} (exists: {Directory.Exists(_sqlScriptsPath)})");
        }

        /// <summary>
        /// Initializes the database with all required tables, stored procedures, and standard data.
        /// Scripts are run on every call, for fresh and existing databases alike.
        /// </summary>
        public async Task<bool> InitializeDatabaseAsync(bool forceReinitialize = false)
        {
            // Failures are logged and returned as false. They never reach the caller.
            try
            {
                _logger.LogInformation("Running database initialization check...");

                // Check if database exists and has required objects
                var spCountBefore = await CountStoredProceduresAsync();

                // The count only chooses the log text; both paths run the same steps.
                // EnsureCreatedAsync then builds tables only for a new or empty database and never
                // alters existing tables.
                if (spCountBefore > 0)
                {
                    _logger.LogInformation($"Database detected with {spCountBefore} stored procedures - running update scripts...");
                }
                else
                {
                    _logger.LogInformation("Fresh database detected - running initialization scripts...");
                }

                // Always create database and tables first
                await _context.Database.EnsureCreatedAsync();

                // Run SQL scripts to create stored procedures
                await RunSqlScriptsAsync();

                // Verify stored procedures were created
                var spCountAfter = await CountStoredProceduresAsync();
                _logger.LogInformation($"Database initialization completed. Stored procedures: {spCountAfter}");

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during database initialization");
                return false;
            }
        }

        /// <summary>
        /// Checks the number of stored procedures in the database
        /// </summary>
        public async Task<int> GetStoredProcedureCountAsync()
        {
            return await CountStoredProceduresAsync();
        }

        /// <summary>
        /// Counts user procedures only (is_ms_shipped = 0). The column must be aliased Value for
        /// SqlQueryRaw&lt;int&gt;. Any error, such as a database that does not exist yet, counts as
        /// 0.
        /// </summary>
        private async Task<int> CountStoredProceduresAsync()
        {
            try
            {
                var count = await _context.Database
                    .SqlQueryRaw<int>("SELECT COUNT(*) as Value FROM sys.procedures WHERE is_ms_shipped = 0")
                    .FirstOrDefaultAsync();
                return count;
            }
            catch
            {
                // If we can't query, assume fresh database
                return 0;
            }
        }

        /// <summary>
        /// Folder order is fixed: tables, then standard data, then procedures. That way data
        /// scripts find their tables.
        /// </summary>
        private async Task RunSqlScriptsAsync()
        {
            if (!Directory.Exists(_sqlScriptsPath))
            {
                _logger.LogWarning($"SQL scripts directory not found at: {_sqlScriptsPath}");
                _logger.LogWarning("Database will be created with tables only - stored procedures not available");
                return;
            }

            // First, run table creation scripts
            await RunScriptsFromDirectory(Path.Combine(_sqlScriptsPath, "RunFirst"), "table");

            // Then run standard data scripts
            await RunScriptsFromDirectory(Path.Combine(_sqlScriptsPath, "StandardData"), "data");

            // Finally, run stored procedures
            await RunScriptsFromDirectory(Path.Combine(_sqlScriptsPath, "SQL"), "procedure");
        }

        private async Task RunScriptsFromDirectory(string directory, string scriptType)
        {
            if (!Directory.Exists(directory))
            {
                _logger.LogWarning($"Directory not found: {directory}");
                return;
            }

            // Names sort as strings, so 10_x.sql runs before 2_x.sql. Pad numeric prefixes (02,
            // 10) to control order.
            var sqlFiles = Directory.GetFiles(directory, "*.sql")
                .OrderBy(f => Path.GetFileName(f))
                .ToList();

            _logger.LogInformation($"Running {sqlFiles.Count} {scriptType} scripts from {Path.GetFileName(directory)}");

            foreach (var sqlFile in sqlFiles)
            {
                try
                {
                    var fileName = Path.GetFileName(sqlFile);
                    _logger.LogInformation($"  Executing: {fileName}");

                    var sqlQuery = await File.ReadAllTextAsync(sqlFile);

                    // Split by GO statement
                    var batches = Regex.Split(sqlQuery, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                    // GO is a client-side separator, not T-SQL, so each batch is sent on its own.
                    // The split only catches GO standing alone on its line, in any case, so a line
                    // like "GO 5" stays inside its batch.
                    int batchNum = 0;
                    foreach (var batch in batches)
                    {
                        var trimmedBatch = batch.Trim();
                        // Whitespace-only pieces, such as the text after a trailing GO, are
                        // skipped and not counted.
                        if (!string.IsNullOrWhiteSpace(trimmedBatch))
                        {
                            batchNum++;
                            try
                            {
                                await _context.Database.ExecuteSqlRawAsync(trimmedBatch);
                                _logger.LogDebug($"    Batch {batchNum} executed successfully");
                            }
                            catch (Exception batchEx)
                            {
                                // A failed batch is only logged as a warning. Later batches and
                                // files still run, and the file is still reported as completed.
                                _logger.LogWarning($"    Batch {batchNum} in {fileName} failed: {batchEx.Message}");
                            }
                        }
                    }

                    _logger.LogInformation($"  ✓ Completed: {fileName} ({batchNum} batches)");
                }
                catch (Exception ex)
                {
                    // An error here, such as an unreadable file, skips only that file. The
                    // remaining files still run.
                    _logger.LogError(ex, $"  Error executing {Path.GetFileName(sqlFile)}");
                }
            }
        }
    }
}
