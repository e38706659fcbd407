/*
 * Serves report endpoints under api/Report. Each one runs a single stored procedure over the
 * injected context's connection, cast to SqlConnection, and maps the result rows by column name
 * into model objects. Each action logs the request, opens the connection, binds route values as
 * typed parameters and reads every row into a list, summing values while reading for some reports.
 * It then answers 200; or 404 on an empty list for some reports; or 400 for a bad tax category; or
 * 500 with the exception message when anything throws. The two injected fields are the only shared
 * state, so actions need no call order.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// ApiController with the api/[controller] route puts every action under api/Report, because
    /// the token takes the class name without its Controller suffix. It also turns a route value
    /// that cannot bind to its parameter type, such as a non-numeric portfolioId or an unparsable
    /// asOfDate, into an automatic 400 before the action body runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ReportController : ControllerBase
    {
        /// <summary>
        /// Used only through Database.GetDbConnection in this class; no entity sets are queried, so
        /// the column names each procedure returns must match the names the actions read by
        /// GetOrdinal.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Receives information lines for requests and rows, warnings for empty results, and error
        /// entries carrying the caught exception when an action fails.
        /// </summary>
        private readonly ILogger<ReportController> _logger;

        /// <summary>
        /// Both dependencies arrive through dependency injection; the constructor only stores them,
        /// and no action runs any setup before using them.
        /// </summary>
        public ReportController(ApplicationDbContext context, ILogger<ReportController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Handles GET api/Report/sector-rebalance/{portfolioId}/{sectorModelId} by running
        /// GetSectorRebalValues and returning { data, totalValue }. Every NULL column is mapped to
        /// a default, so a row only fails on a missing column or an unconvertible value. totalValue
        /// is the sum of every row's CurrentValue after NULLs become 0; for rows of 1200.50, NULL
        /// and 800 it is 2000.50.
        /// </summary>
        [HttpGet("sector-rebalance/{portfolioId}/{sectorModelId}")]
        public async Task<IActionResult> GetSectorRebalanceValues(int portfolioId, int sectorModelId)
        {
            // The outer try spans connection, execution and reading, so any exception, including
            // ones rethrown from the per-row handler, ends as a 500 instead of escaping to the
            // framework.
            try
            {
                // Logged before any database work, so the request appears in the log even when
                // opening the connection fails.
                _logger.LogInformation($"Getting sector rebalance data for portfolio {portfolioId} and sector model {sectorModelId}");
                var result = new List<SectorRebalanceResult>();
                // Stays 0 only when no row is read, and that case is turned into a 404 below, so a
                // successful response never carries a total without rows.
                decimal totalValue = 0;

                // GetDbConnection hands back the context's own DbConnection. The as-cast yields
                // null when that connection is not a SqlConnection, and OpenAsync then throws
                // NullReferenceException, which the outer catch answers with 500. The using block
                // disposes the connection once reading ends.
                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    // Opened explicitly because ExecuteReaderAsync throws
                    // InvalidOperationException on a closed connection; the same step appears in
                    // every action.
                    await connection.OpenAsync();

                    // The command text is a procedure name rather than SQL. Combined with
                    // CommandType.StoredProcedure, the ids travel as named parameters that must
                    // match the procedure's parameter names.
                    using (var command = new SqlCommand("GetSectorRebalValues", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // Both ids go through as SqlDbType.Int exactly as bound from the route.
                        // Zero or negative ids are not checked here; they reach the procedure and
                        // usually produce no rows and therefore a 404.
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        command.Parameters.Add(new SqlParameter("@SectorModelId", SqlDbType.Int) { Value = sectorModelId });

                        // Only the first result set is consumed, since NextResult is never called.
                        // Any further result sets the procedure returns are ignored, and disposing
                        // the reader discards them.
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // ReadAsync returns false after the last row, and returns false at
                            // once for an empty result set, leaving result empty for the check
                            // below.
                            while (await reader.ReadAsync())
                            {
                                // The per-row try adds a log entry naming which result set failed,
                                // then rethrows with throw; so the stack trace is kept. The outer
                                // catch still produces the 500, and rows already read are dropped
                                // with the list.
                                try
                                {
                                    var row = new SectorRebalanceResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var sectorIdOrdinal = reader.GetOrdinal("SectorId");
                                    // GetOrdinal throws IndexOutOfRangeException when the
                                    // procedure returns no column of that name, so renaming a
                                    // column in the procedure breaks this action on the first row.
                                    var sectorDescOrdinal = reader.GetOrdinal("SectorDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");
                                    var targetPercentOrdinal = reader.GetOrdinal("TargetPercent");
                                    var diffOrdinal = reader.GetOrdinal("Diff");
                                    var transactionOrdinal = reader.GetOrdinal("Transaction");

                                    // Convert.ToInt32 on the boxed value accepts any numeric
                                    // column type, such as smallint, bigint or decimal, whereas
                                    // GetInt32 demands an exact int. A value outside Int32 range
                                    // throws OverflowException, and NULL becomes 0.
                                    row.SectorId = reader.IsDBNull(sectorIdOrdinal) ? 0 : Convert.ToInt32(reader.GetValue(sectorIdOrdinal));
                                    // NULL becomes an empty string, and the trailing ??
                                    // string.Empty covers a null from Convert.ToString as well, so
                                    // SectorDescription is never null in the response.
                                    row.SectorDescription = reader.IsDBNull(sectorDescOrdinal) ? string.Empty : Convert.ToString(reader.GetValue(sectorDescOrdinal)) ?? string.Empty;
                                    // Every amount and percentage maps NULL to 0m, so a NULL
                                    // CurrentValue adds nothing to totalValue. Convert.ToDecimal
                                    // also accepts int, float or money columns and converts them.
                                    row.CurrentValue = reader.IsDBNull(currValueOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(currValueOrdinal));
                                    row.CurrentPercent = reader.IsDBNull(currPercentOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(currPercentOrdinal));
                                    row.TargetPercent = reader.IsDBNull(targetPercentOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(targetPercentOrdinal));
                                    row.Diff = reader.IsDBNull(diffOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(diffOrdinal));
                                    // Diff and Transaction are passed through exactly as the
                                    // procedure computes them; this action derives nothing from
                                    // CurrentPercent or TargetPercent itself.
                                    row.Transaction = reader.IsDBNull(transactionOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(transactionOrdinal));

                                    // The sum happens only after every conversion for the row has
                                    // succeeded. totalValue therefore always equals the sum of
                                    // CurrentValue over exactly the rows in result.
                                    totalValue += row.CurrentValue;
                                    result.Add(row);
                                    
                                    // One information line per row, so a result of 40 sectors adds
                                    // 40 log lines to a single request.
                                    _logger.LogInformation($"Successfully read row: Sector={row.SectorDescription}, CurrentValue={row.CurrentValue}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error reading row from sector rebalance result set");
                                    throw;
                                }
                            }
                        }
                    }
                }

                // Zero rows give a 404 whose message names both ids, rather than an empty data
                // array with totalValue 0.
                if (!result.Any())
                {
                    _logger.LogWarning($"No sector rebalance data found for portfolio {portfolioId} and sector model {sectorModelId}");
                    return NotFound($"No sector rebalance data found for portfolio {portfolioId} and sector model {sectorModelId}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} sector rebalance records with total value {totalValue}");
                // Rows are wrapped as data beside the summed totalValue, so clients read them from
                // the data property rather than from a bare array.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                // The full exception and both ids go to the log. The client receives only the 500
                // status and ex.Message, without the stack trace.
                _logger.LogError(ex, $"Error getting sector rebalance data for portfolio {portfolioId} and sector model {sectorModelId}");
                return StatusCode(500, $"Error getting sector rebalance data: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/rebalance/{portfolioId}/{rebalModelId} by running GetRebalValues
        /// and mapping asset-type and sub-type rows with NULL defaults, summing CurrentValue into
        /// totalValue. This action also logs the column names once and every column value of every
        /// row before mapping. That makes it the most verbose action here: with nine columns, each
        /// row writes eleven information lines (the header line, nine value lines and the success
        /// line).
        /// </summary>
        [HttpGet("rebalance/{portfolioId}/{rebalModelId}")]
        public async Task<IActionResult> GetRebalanceValues(int portfolioId, int rebalModelId)
        {
            // Same outer try as the sector rebalance action: row failures are rethrown into it and
            // become a 500 with the exception message.
            try
            {
                _logger.LogInformation($"Getting rebalance data for portfolio {portfolioId} and model {rebalModelId}");
                var result = new List<RebalanceResult>();
                // Accumulates CurrentValue across all rows, with NULL values counted as 0.
                decimal totalValue = 0;

                // Connection handling matches the other actions: the context's connection, cast to
                // SqlConnection, opened here and disposed at the end of the block.
                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetRebalValues", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // The route's second segment binds to rebalModelId and is sent as
                        // @RebalModelId, the only parameter name that differs from the sector
                        // rebalance action.
                        command.Parameters.Add(new SqlParameter("@RebalModelId", SqlDbType.Int) { Value = rebalModelId });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Log column names
                            var columns = new List<string>();
                            // FieldCount and GetName are available as soon as the reader exists,
                            // before the first ReadAsync, so the column list is logged even when
                            // the result set has no rows.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                columns.Add(reader.GetName(i));
                            }
                            // Joined with ", " into one line, which shows whether the nine names
                            // read below are actually present before any GetOrdinal can fail.
                            _logger.LogInformation($"Columns in result set: {string.Join(", ", columns)}");

                            while (await reader.ReadAsync())
                            {
                                try
                                {
                                    // Marks the start of each row in the log so the column lines
                                    // that follow can be attributed to one row.
                                    _logger.LogInformation("Reading row from result set");
                                    
                                    // Log all columns and values for this row
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        // IsDBNull is checked per column so NULLs log as the
                                        // literal NULL. Calling ToString on DBNull would log an
                                        // empty string, indistinguishable from an empty text
                                        // value.
                                        var value = reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString();
                                        _logger.LogInformation($"Column {reader.GetName(i)}: {value}");
                                    }

                                    // Fields that are not assigned below keep the model's
                                    // defaults.
                                    var row = new RebalanceResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var assetTypeIdOrdinal = reader.GetOrdinal("AssetTypeId");
                                    // Nine columns are required by name. A missing one throws
                                    // inside the per-row try, is logged there with the rebalance
                                    // message and rethrown to the outer catch.
                                    var assetTypeDescOrdinal = reader.GetOrdinal("AssetTypeDescription");
                                    var subTypeIdOrdinal = reader.GetOrdinal("SubTypeId");
                                    var subTypeDescOrdinal = reader.GetOrdinal("SubTypeDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");
                                    var targetPercentOrdinal = reader.GetOrdinal("TargetPercent");
                                    var diffOrdinal = reader.GetOrdinal("Diff");
                                    var transactionOrdinal = reader.GetOrdinal("Transaction");

                                    // AssetTypeId falls back to 0 on NULL, while SubTypeId below
                                    // stays null, so a NULL sub-type id remains distinguishable
                                    // from an id of 0.
                                    row.AssetTypeId = reader.IsDBNull(assetTypeIdOrdinal) ? 0 : Convert.ToInt32(reader.GetValue(assetTypeIdOrdinal));
                                    // NULL becomes an empty string; other values go through
                                    // Convert.ToString, so a non-text column would arrive as its
                                    // text form rather than failing.
                                    row.AssetTypeDescription = reader.IsDBNull(assetTypeDescOrdinal) ? string.Empty : Convert.ToString(reader.GetValue(assetTypeDescOrdinal));
                                    // The null branch makes the conditional an int?, so SubTypeId
                                    // holds null for a NULL column instead of 0.
                                    row.SubTypeId = reader.IsDBNull(subTypeIdOrdinal) ? null : Convert.ToInt32(reader.GetValue(subTypeIdOrdinal));
                                    // SubTypeDescription stays null for NULL, and the success line
                                    // below then prints it as nothing after SubType=.
                                    row.SubTypeDescription = reader.IsDBNull(subTypeDescOrdinal) ? null : Convert.ToString(reader.GetValue(subTypeDescOrdinal));
                                    row.CurrentValue = reader.IsDBNull(currValueOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(currValueOrdinal));
                                    row.CurrentPercent = reader.IsDBNull(currPercentOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(currPercentOrdinal));
                                    row.TargetPercent = reader.IsDBNull(targetPercentOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(targetPercentOrdinal));
                                    row.Diff = reader.IsDBNull(diffOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(diffOrdinal));
                                    row.Transaction = reader.IsDBNull(transactionOrdinal) ? 0m : Convert.ToDecimal(reader.GetValue(transactionOrdinal));

                                    // Every row counts once, whatever its AssetTypeId or
                                    // SubTypeId. For CurrentValue 500, NULL and 250, totalValue
                                    // becomes 750.
                                    totalValue += row.CurrentValue;
                                    result.Add(row);
                                    
                                    _logger.LogInformation($"Successfully read row: AssetType={row.AssetTypeDescription}, SubType={row.SubTypeDescription}, CurrentValue={row.CurrentValue}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error reading row from result set");
                                    throw;
                                }
                            }
                        }
                    }
                }

                // An empty result set returns 404 with both ids in the message, the same as the
                // sector rebalance action.
                if (!result.Any())
                {
                    _logger.LogWarning($"No rebalance data found for portfolio {portfolioId} and model {rebalModelId}");
                    return NotFound($"No rebalance data found for portfolio {portfolioId} and model {rebalModelId}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} rebalance records with total value {totalValue}");
                // Same { data, totalValue } shape as the sector rebalance response, with
                // RebalanceResult rows.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                // Both ids are logged with the exception; the client sees only the message text.
                _logger.LogError(ex, $"Error getting rebalance data for portfolio {portfolioId} and model {rebalModelId}");
                return StatusCode(500, $"Error getting rebalance data: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/portfolio-performance/{portfolioId} via GetPortfolioPerformance,
        /// returning { data, totalValue }. Columns are read with typed getters and no NULL fallback
        /// except SubTypeDescription, so a NULL or a mismatched SQL type in any other column
        /// throws, and the whole request becomes a 500. There is no per-row try here, so row
        /// failures are logged only by the outer catch.
        /// </summary>
        [HttpGet("portfolio-performance/{portfolioId}")]
        public async Task<IActionResult> GetPortfolioPerformance(int portfolioId)
        {
            try
            {
                _logger.LogInformation($"Getting performance data for portfolio {portfolioId}");
                var result = new List<PortfolioPerformanceResult>();
                // Sums CurrentValue only; TotalCost and GainLoss are not totalled.
                decimal totalValue = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetPortfolioPerformance", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // Only the portfolio id is sent; the procedure decides which holdings and
                        // dates the performance figures cover.
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // GetString and GetDecimal need a column of the matching SQL type
                                // and throw SqlNullValueException on NULL. GetOrdinal is called
                                // twice for SubTypeDescription, once for the NULL test and once
                                // for the read, and both calls resolve to the same index.
                                var row = new PortfolioPerformanceResult
                                {
                                    AssetTypeDescription = reader.GetString(reader.GetOrdinal("AssetTypeDescription")),
                                    SubTypeDescription = reader.IsDBNull(reader.GetOrdinal("SubTypeDescription")) ? null : reader.GetString(reader.GetOrdinal("SubTypeDescription")),
                                    CurrentValue = reader.GetDecimal(reader.GetOrdinal("CurrentValue")),
                                    CurrentPercent = reader.GetDecimal(reader.GetOrdinal("CurrentPercent")),
                                    TotalCost = reader.GetDecimal(reader.GetOrdinal("TotalCost")),
                                    GainLoss = reader.GetDecimal(reader.GetOrdinal("GainLoss")),
                                    GainLossPercent = reader.GetDecimal(reader.GetOrdinal("GainLossPercent"))
                                };

                                // The running total is kept in step with the rows added, so
                                // totalValue always matches the CurrentValue column of data.
                                totalValue += row.CurrentValue;
                                result.Add(row);
                            }
                        }
                    }
                }

                // Zero rows give 404; this action returns it without writing a warning line first.
                if (!result.Any())
                {
                    return NotFound($"No performance data found for portfolio {portfolioId}");
                }

                // Same wrapper shape as the rebalance reports, with PortfolioPerformanceResult
                // rows.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                // Any read or conversion failure reaches this catch directly and is logged once
                // with the portfolio id.
                _logger.LogError(ex, $"Error getting portfolio performance for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting portfolio performance: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/account-summary/{portfolioId} via GetPortfolioAccountSummary. It
        /// returns { data, totalValue, totalPercent }, where both totals are running sums over the
        /// rows read. Each row is logged after it is added, and an empty result gives 404.
        /// </summary>
        [HttpGet("account-summary/{portfolioId}")]
        public async Task<IActionResult> GetAccountSummary(int portfolioId)
        {
            try
            {
                _logger.LogInformation($"Getting account summary data for portfolio {portfolioId}");
                var result = new List<AccountSummaryResult>();
                decimal totalValue = 0;
                // Adds each row's CurrentPercent exactly as returned. Rows of 62.5 and 37.5 give
                // 100.0, and the sum reaches 100 only if the procedure's percentages do, since
                // nothing here rescales them.
                decimal totalPercent = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();
                    // Written after OpenAsync succeeds, so its absence in the log points to a
                    // failure in opening the connection.
                    _logger.LogInformation("Database connection opened successfully");

                    using (var command = new SqlCommand("GetPortfolioAccountSummary", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Logged before execution, so a failure inside the procedure still leaves
                        // the id it was called with in the log.
                        _logger.LogInformation($"Executing stored procedure GetPortfolioAccountSummary with PortfolioId = {portfolioId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Account must be non-NULL text and both amounts non-NULL
                                // decimals. An exception here skips the sums for this row and ends
                                // the request with a 500.
                                var row = new AccountSummaryResult
                                {
                                    Account = reader.GetString(reader.GetOrdinal("Account")),
                                    CurrentValue = reader.GetDecimal(reader.GetOrdinal("CurrentValue")),
                                    CurrentPercent = reader.GetDecimal(reader.GetOrdinal("CurrentPercent"))
                                };

                                // Both totals are updated from the same row before it is added, so
                                // totalValue and totalPercent always cover exactly the rows in
                                // data.
                                totalValue += row.CurrentValue;
                                totalPercent += row.CurrentPercent;
                                result.Add(row);
                                _logger.LogInformation($"Read row: Account={row.Account}, CurrentValue={row.CurrentValue}, CurrentPercent={row.CurrentPercent}");
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No data found for portfolio {portfolioId}");
                    return NotFound($"No data found for portfolio {portfolioId}");
                }

                // Adds totalPercent beside totalValue, making this the only response in the
                // controller with three properties.
                var response = new { data = result, totalValue = totalValue, totalPercent = totalPercent };
                return Ok(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting account summary for portfolio {portfolioId}");
                // Failures from opening, execution or any row read end here with the portfolio id
                // logged.
                return StatusCode(500, $"Error getting account summary: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/portfolio-allocation/{portfolioId} via GetPortfolioAllocation. It
        /// reads four columns per row inside a per-row try, returns { data, totalValue } with the
        /// summed CurrentValue, and gives 404 when no rows come back.
        /// </summary>
        [HttpGet("portfolio-allocation/{portfolioId}")]
        public async Task<IActionResult> GetPortfolioAllocation(int portfolioId)
        {
            try
            {
                _logger.LogInformation($"Getting allocation data for portfolio {portfolioId}");
                var result = new List<PortfolioAllocationResult>();
                decimal totalValue = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetPortfolioAllocation", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Logged before execution so a procedure error can be tied to the
                        // portfolio id in the log.
                        _logger.LogInformation($"Executing stored procedure GetPortfolioAllocation with PortfolioId = {portfolioId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                try
                                {
                                    var row = new PortfolioAllocationResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var assetTypeDescOrdinal = reader.GetOrdinal("AssetTypeDescription");
                                    var subTypeDescOrdinal = reader.GetOrdinal("SubTypeDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");

                                    // AssetTypeDescription has no NULL check, so a NULL throws
                                    // SqlNullValueException, which the handler below logs and
                                    // rethrows. SubTypeDescription maps NULL to null.
                                    row.AssetTypeDescription = reader.GetString(assetTypeDescOrdinal);
                                    row.SubTypeDescription = reader.IsDBNull(subTypeDescOrdinal) ? null : reader.GetString(subTypeDescOrdinal);
                                    // GetDecimal requires a decimal-compatible column; an int or
                                    // float CurrentValue would throw InvalidCastException here
                                    // instead of converting.
                                    row.CurrentValue = reader.GetDecimal(currValueOrdinal);
                                    row.CurrentPercent = reader.GetDecimal(currPercentOrdinal);

                                    // The row is added before totalValue is updated. No read can
                                    // throw after this point, so the order does not change the
                                    // result.
                                    result.Add(row);
                                    totalValue += row.CurrentValue;
                                    _logger.LogInformation($"Read allocation data: AssetTypeDescription={row.AssetTypeDescription}, SubTypeDescription={row.SubTypeDescription}, CurrentValue={row.CurrentValue}, CurrentPercent={row.CurrentPercent}");
                                }
                                catch (Exception ex)
                                {
                                    // Logs a generic result-set message and rethrows, so the outer
                                    // catch also logs the failure with the portfolio id and
                                    // returns 500.
                                    _logger.LogError(ex, "Error reading row from result set");
                                    throw;
                                }
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No allocation data found for portfolio {portfolioId}");
                    return NotFound($"No allocation data found for portfolio {portfolioId}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} allocation records with total value {totalValue}");
                // Wrapped like the other allocation reports so clients read rows from data and the
                // sum from totalValue.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting portfolio allocation for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting portfolio allocation: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/GetAccountSecurityDetails/{portfolioId} via the procedure of the
        /// same name, returning the rows as a bare array with no totals, or 404 when none come
        /// back.
        /// </summary>
        [HttpGet("GetAccountSecurityDetails/{portfolioId}")]
        public async Task<IActionResult> GetAccountSecurityDetails(int portfolioId)
        {
            try
            {
                _logger.LogInformation($"Getting security details for portfolio {portfolioId}");
                var result = new List<AccountSecurityDetails>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();
                    // Written after the connection opens, separating connection failures from
                    // procedure failures in the log.
                    _logger.LogInformation("Database connection opened successfully");

                    using (var command = new SqlCommand("GetAccountSecurityDetails", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Logs the procedure name and id before execution for tracing a failure to
                        // its call.
                        _logger.LogInformation($"Executing stored procedure GetAccountSecurityDetails with PortfolioId = {portfolioId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // SqlDataReader.GetOrdinal tries a case-sensitive match first and
                                // then a case-insensitive one, so the lowercase "symbol" still
                                // finds a column named Symbol. MarketValue and HoldingPercentage
                                // are the only nullable fields. HoldingPercentage is read with
                                // GetDouble and so needs a float column, while Quantity, Price and
                                // MarketValue need decimal.
                                var row = new AccountSecurityDetails
                                {
                                    Account = reader.GetString(reader.GetOrdinal("Account")),
                                    Symbol = reader.GetString(reader.GetOrdinal("symbol")),
                                    Security = reader.GetString(reader.GetOrdinal("Security")),
                                    Quantity = reader.GetDecimal(reader.GetOrdinal("Quantity")),
                                    Price = reader.GetDecimal(reader.GetOrdinal("Price")),
                                    MarketValue = reader.IsDBNull(reader.GetOrdinal("MarketValue")) ? null : reader.GetDecimal(reader.GetOrdinal("MarketValue")),
                                    HoldingPercentage = reader.IsDBNull(reader.GetOrdinal("HoldingPercentage")) ? null : reader.GetDouble(reader.GetOrdinal("HoldingPercentage"))
                                };

                                result.Add(row);
                                // One information line per holding, naming account, security and
                                // quantity.
                                _logger.LogInformation($"Read row: Account={row.Account}, Security={row.Security}, Quantity={row.Quantity}");
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No security details found for portfolio {portfolioId}");
                    return NotFound($"No security details found for portfolio {portfolioId}");
                }

                // The rows are returned as a bare JSON array, unlike the wrapped allocation
                // reports, because no total is computed for them.
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security details for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting security details: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/GetAccountSecurityDetails/{portfolioId}/account/{accountId}. The
        /// literal account segment keeps this route apart from the portfolio-wide one. It runs
        /// GetAccountSecurityDetailsForAccount with both ids and returns the same row shape as a
        /// bare array.
        /// </summary>
        [HttpGet("GetAccountSecurityDetails/{portfolioId}/account/{accountId}")]
        public async Task<IActionResult> GetAccountSecurityDetailsForAccount(int portfolioId, int accountId)
        {
            try
            {
                _logger.LogInformation($"Getting security details for portfolio {portfolioId} and account {accountId}");
                var result = new List<AccountSecurityDetails>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();
                    _logger.LogInformation("Database connection opened successfully");

                    using (var command = new SqlCommand("GetAccountSecurityDetailsForAccount", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // The account id is sent alongside the portfolio id; whether the account
                        // must belong to that portfolio is left to the procedure.
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        _logger.LogInformation($"Executing stored procedure GetAccountSecurityDetailsForAccount with PortfolioId = {portfolioId}, AccountId = {accountId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // The mapping is written out separately from the portfolio-wide
                                // action, so a change to the model or to the columns has to be
                                // made in both initializers.
                                var row = new AccountSecurityDetails
                                {
                                    Account = reader.GetString(reader.GetOrdinal("Account")),
                                    Symbol = reader.GetString(reader.GetOrdinal("symbol")),
                                    Security = reader.GetString(reader.GetOrdinal("Security")),
                                    Quantity = reader.GetDecimal(reader.GetOrdinal("Quantity")),
                                    Price = reader.GetDecimal(reader.GetOrdinal("Price")),
                                    MarketValue = reader.IsDBNull(reader.GetOrdinal("MarketValue")) ? null : reader.GetDecimal(reader.GetOrdinal("MarketValue")),
                                    HoldingPercentage = reader.IsDBNull(reader.GetOrdinal("HoldingPercentage")) ? null : reader.GetDouble(reader.GetOrdinal("HoldingPercentage"))
                                };

                                result.Add(row);
                                _logger.LogInformation($"Read row: Account={row.Account}, Security={row.Security}, Quantity={row.Quantity}");
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No security details found for portfolio {portfolioId} and account {accountId}");
                    // An empty result, including an account id the procedure does not match, gives
                    // 404 naming both ids.
                    return NotFound($"No security details found for portfolio {portfolioId} and account {accountId}");
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security details for portfolio {portfolioId} and account {accountId}");
                return StatusCode(500, $"Error getting security details: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/portfolio-sector-allocation/{portfolioId} via
        /// GetPortfolioSectorAllocation. Each row maps to sector description, value and percent,
        /// totalValue sums the values, and an empty result gives 404.
        /// </summary>
        [HttpGet("portfolio-sector-allocation/{portfolioId}")]
        public async Task<IActionResult> GetPortfolioSectorAllocation(int portfolioId)
        {
            try
            {
                _logger.LogInformation($"Getting sector allocation data for portfolio {portfolioId}");
                var result = new List<PortfolioSectorAllocationResult>();
                decimal totalValue = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetPortfolioSectorAllocation", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Logged before execution with the id, matching the other allocation
                        // actions.
                        _logger.LogInformation($"Executing stored procedure GetPortfolioSectorAllocation with PortfolioId = {portfolioId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                try
                                {
                                    var row = new PortfolioSectorAllocationResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var sectorDescOrdinal = reader.GetOrdinal("SectorDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");

                                    // All three columns are read without NULL handling: a NULL
                                    // description or amount throws and is rethrown through the
                                    // handler below as a 500.
                                    row.SectorDescription = reader.GetString(sectorDescOrdinal);
                                    row.CurrentValue = reader.GetDecimal(currValueOrdinal);
                                    row.CurrentPercent = reader.GetDecimal(currPercentOrdinal);

                                    result.Add(row);
                                    // With sector values 3000, 1500 and 500, totalValue ends at
                                    // 5000, independent of the CurrentPercent values returned.
                                    totalValue += row.CurrentValue;
                                    _logger.LogInformation($"Read sector allocation data: SectorDescription={row.SectorDescription}, CurrentValue={row.CurrentValue}, CurrentPercent={row.CurrentPercent}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error reading row from sector allocation result set");
                                    // Rethrows after logging so a bad row ends the request rather
                                    // than being skipped.
                                    throw;
                                }
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No sector allocation data found for portfolio {portfolioId}");
                    return NotFound($"No sector allocation data found for portfolio {portfolioId}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} sector allocation records with total value {totalValue}");
                // Same response shape as the other sector allocation actions, so a client can
                // share one parser for all three.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting portfolio sector allocation for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting portfolio sector allocation: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET
        /// api/Report/portfolio-sector-allocation/{portfolioId}/tax-category/{taxCategory}. It
        /// rejects unknown categories with 400 before touching the database, then runs
        /// GetPortfolioSectorAllocationByTaxCategory. Rows are mapped and totalled like the
        /// portfolio-wide sector allocation.
        /// </summary>
        [HttpGet("portfolio-sector-allocation/{portfolioId}/tax-category/{taxCategory}")]
        public async Task<IActionResult> GetPortfolioSectorAllocationByTaxCategory(int portfolioId, string taxCategory)
        {
            try
            {
                _logger.LogInformation($"Getting sector allocation data for portfolio {portfolioId} and tax category {taxCategory}");
                
                // Validate tax category
                var validCategories = new[] { "taxable", "tax-deferred", "tax-paid" };
                // The check compares the lowercased value with the three literals, so "Taxable" or
                // "TAX-PAID" pass, and anything else returns 400 listing the accepted values.
                if (!validCategories.Contains(taxCategory.ToLower()))
                {
                    // The message joins the array with ", ", producing "Must be one of: taxable,
                    // tax-deferred, tax-paid".
                    return BadRequest($"Invalid tax category. Must be one of: {string.Join(", ", validCategories)}");
                }

                var result = new List<PortfolioSectorAllocationResult>();
                decimal totalValue = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetPortfolioSectorAllocationByTaxCategory", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // The value is sent as the caller wrote it, not lowercased, so "Taxable"
                        // reaches the procedure with its capital letter. The NVarChar size of 20
                        // exceeds the longest accepted value, tax-deferred at 12 characters.
                        command.Parameters.Add(new SqlParameter("@TaxCategory", SqlDbType.NVarChar, 20) { Value = taxCategory });
                        _logger.LogInformation($"Executing stored procedure GetPortfolioSectorAllocationByTaxCategory with PortfolioId = {portfolioId}, TaxCategory = {taxCategory}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                try
                                {
                                    var row = new PortfolioSectorAllocationResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var sectorDescOrdinal = reader.GetOrdinal("SectorDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");

                                    // Same three-column read as the portfolio-wide action, with no
                                    // NULL handling.
                                    row.SectorDescription = reader.GetString(sectorDescOrdinal);
                                    row.CurrentValue = reader.GetDecimal(currValueOrdinal);
                                    row.CurrentPercent = reader.GetDecimal(currPercentOrdinal);

                                    result.Add(row);
                                    totalValue += row.CurrentValue;
                                    _logger.LogInformation($"Read sector allocation data: SectorDescription={row.SectorDescription}, CurrentValue={row.CurrentValue}, CurrentPercent={row.CurrentPercent}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error reading row from sector allocation result set");
                                    throw;
                                }
                            }
                        }
                    }
                }

                // An empty result gives 404 naming the category as the caller wrote it.
                if (!result.Any())
                {
                    _logger.LogWarning($"No sector allocation data found for portfolio {portfolioId} and tax category {taxCategory}");
                    return NotFound($"No sector allocation data found for portfolio {portfolioId} and tax category {taxCategory}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} sector allocation records with total value {totalValue}");
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                // Logs the portfolio id and category with the exception before the 500 is
                // returned.
                _logger.LogError(ex, $"Error getting portfolio sector allocation for portfolio {portfolioId} and tax category {taxCategory}");
                return StatusCode(500, $"Error getting portfolio sector allocation: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/portfolio-sector-allocation/{portfolioId}/account/{accountId} via
        /// GetPortfolioSectorAllocationForAccount. It maps and totals rows like the other sector
        /// allocation actions and returns 404 when the account yields none.
        /// </summary>
        [HttpGet("portfolio-sector-allocation/{portfolioId}/account/{accountId}")]
        public async Task<IActionResult> GetPortfolioSectorAllocationForAccount(int portfolioId, int accountId)
        {
            try
            {
                _logger.LogInformation($"Getting sector allocation data for portfolio {portfolioId} and account {accountId}");
                var result = new List<PortfolioSectorAllocationResult>();
                decimal totalValue = 0;

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetPortfolioSectorAllocationForAccount", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Both ids are sent as Int parameters; the route's literal account segment
                        // separates this action from the tax-category one.
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        _logger.LogInformation($"Executing stored procedure GetPortfolioSectorAllocationForAccount with PortfolioId = {portfolioId}, AccountId = {accountId}");

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                try
                                {
                                    var row = new PortfolioSectorAllocationResult();
                                    
                                    // Get ordinal for each column to ensure correct mapping
                                    var sectorDescOrdinal = reader.GetOrdinal("SectorDescription");
                                    var currValueOrdinal = reader.GetOrdinal("CurrentValue");
                                    var currPercentOrdinal = reader.GetOrdinal("CurrentPercent");

                                    // Reads the same three required columns as the portfolio-wide
                                    // and tax-category actions.
                                    row.SectorDescription = reader.GetString(sectorDescOrdinal);
                                    row.CurrentValue = reader.GetDecimal(currValueOrdinal);
                                    row.CurrentPercent = reader.GetDecimal(currPercentOrdinal);

                                    result.Add(row);
                                    totalValue += row.CurrentValue;
                                    _logger.LogInformation($"Read sector allocation data: SectorDescription={row.SectorDescription}, CurrentValue={row.CurrentValue}, CurrentPercent={row.CurrentPercent}");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Error reading row from sector allocation result set");
                                    throw;
                                }
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No sector allocation data found for portfolio {portfolioId} and account {accountId}");
                    return NotFound($"No sector allocation data found for portfolio {portfolioId} and account {accountId}");
                }

                _logger.LogInformation($"Successfully retrieved {result.Count} sector allocation records with total value {totalValue}");
                // Same { data, totalValue } shape, with totalValue covering only this account's
                // rows.
                return Ok(new { data = result, totalValue = totalValue });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting portfolio sector allocation for portfolio {portfolioId} and account {accountId}");
                return StatusCode(500, $"Error getting portfolio sector allocation: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/yearly-category-summary/{portfolioId}/{year} via
        /// GetYearlyPortfolioCatgSumm. It returns one row per section and FinCatg pair as a bare
        /// array, or 404 when none come back.
        /// </summary>
        [HttpGet("yearly-category-summary/{portfolioId}/{year}")]
        public async Task<IActionResult> GetYearlyCategorySummary(int portfolioId, int year)
        {
            try
            {
                _logger.LogInformation($"Getting yearly category summary for portfolio {portfolioId} year {year}");
                var result = new List<YearlyCategorySummaryResult>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetYearlyPortfolioCatgSumm", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // The year is sent unchecked, so values such as 0 or 99999 reach the
                        // procedure as they are and usually yield no rows and a 404.
                        command.Parameters.Add(new SqlParameter("@Year", SqlDbType.Int) { Value = year });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Sixteen columns are read with GetString and GetDecimal and no
                                // NULL handling. The procedure must return 0 rather than NULL for
                                // months without amounts, or the row throws and the request fails
                                // with a 500. Total and PercentageOfTotal are taken as returned,
                                // not recomputed from the months.
                                var row = new YearlyCategorySummaryResult
                                {
                                    Section = reader.GetString(reader.GetOrdinal("Section")),
                                    FinCatg = reader.GetString(reader.GetOrdinal("FinCatg")),
                                    January = reader.GetDecimal(reader.GetOrdinal("January")),
                                    February = reader.GetDecimal(reader.GetOrdinal("February")),
                                    March = reader.GetDecimal(reader.GetOrdinal("March")),
                                    April = reader.GetDecimal(reader.GetOrdinal("April")),
                                    May = reader.GetDecimal(reader.GetOrdinal("May")),
                                    June = reader.GetDecimal(reader.GetOrdinal("June")),
                                    July = reader.GetDecimal(reader.GetOrdinal("July")),
                                    August = reader.GetDecimal(reader.GetOrdinal("August")),
                                    September = reader.GetDecimal(reader.GetOrdinal("September")),
                                    October = reader.GetDecimal(reader.GetOrdinal("October")),
                                    November = reader.GetDecimal(reader.GetOrdinal("November")),
                                    December = reader.GetDecimal(reader.GetOrdinal("December")),
                                    Total = reader.GetDecimal(reader.GetOrdinal("Total")),
                                    PercentageOfTotal = reader.GetDecimal(reader.GetOrdinal("PercentageOfTotal"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No yearly category summary data found for portfolio {portfolioId} year {year}");
                    return NotFound($"No yearly category summary data found for portfolio {portfolioId} year {year}");
                }

                // Returned as a bare array; no grand total is computed here.
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting yearly category summary for portfolio {portfolioId} year {year}");
                return StatusCode(500, $"Error getting yearly category summary: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/yearly-account-category-summary/{portfolioId}/{accountId}/{year}
        /// via GetYearlyAccountCatgSumm. It has the same row shape and empty-result 404 as the
        /// portfolio-wide summary, narrowed to one account.
        /// </summary>
        [HttpGet("yearly-account-category-summary/{portfolioId}/{accountId}/{year}")]
        public async Task<IActionResult> GetYearlyAccountCategorySummary(int portfolioId, int accountId, int year)
        {
            try
            {
                _logger.LogInformation($"Getting yearly account category summary for portfolio {portfolioId}, account {accountId}, year {year}");
                var result = new List<YearlyCategorySummaryResult>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetYearlyAccountCatgSumm", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        // Three Int parameters are sent in route order: portfolio, account and
                        // year.
                        command.Parameters.Add(new SqlParameter("@Year", SqlDbType.Int) { Value = year });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Same sixteen-column mapping as the portfolio-wide summary,
                                // written out separately, so column changes must be made in both
                                // actions.
                                var row = new YearlyCategorySummaryResult
                                {
                                    Section = reader.GetString(reader.GetOrdinal("Section")),
                                    FinCatg = reader.GetString(reader.GetOrdinal("FinCatg")),
                                    January = reader.GetDecimal(reader.GetOrdinal("January")),
                                    February = reader.GetDecimal(reader.GetOrdinal("February")),
                                    March = reader.GetDecimal(reader.GetOrdinal("March")),
                                    April = reader.GetDecimal(reader.GetOrdinal("April")),
                                    May = reader.GetDecimal(reader.GetOrdinal("May")),
                                    June = reader.GetDecimal(reader.GetOrdinal("June")),
                                    July = reader.GetDecimal(reader.GetOrdinal("July")),
                                    August = reader.GetDecimal(reader.GetOrdinal("August")),
                                    September = reader.GetDecimal(reader.GetOrdinal("September")),
                                    October = reader.GetDecimal(reader.GetOrdinal("October")),
                                    November = reader.GetDecimal(reader.GetOrdinal("November")),
                                    December = reader.GetDecimal(reader.GetOrdinal("December")),
                                    Total = reader.GetDecimal(reader.GetOrdinal("Total")),
                                    PercentageOfTotal = reader.GetDecimal(reader.GetOrdinal("PercentageOfTotal"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No yearly account category summary data found for portfolio {portfolioId}, account {accountId}, year {year}");
                    // The 404 message names all three route values so a client can tell which
                    // combination had no data.
                    return NotFound($"No yearly account category summary data found for portfolio {portfolioId}, account {accountId}, year {year}");
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting yearly account category summary for portfolio {portfolioId}, account {accountId}, year {year}");
                return StatusCode(500, $"Error getting yearly account category summary: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/yearly-performance/{portfolioId}/{year} via
        /// usp_SelectYearlyPerformanceAllAccounts. After reading, it sets each row's
        /// EarningPercentage to its share of the summed YearlyEarning. Unlike the summary reports,
        /// an empty result answers 200 with an empty array.
        /// </summary>
        [HttpGet("yearly-performance/{portfolioId}/{year}")]
        public async Task<IActionResult> GetYearlyPerformanceAllAccounts(int portfolioId, int year)
        {
            try
            {
                _logger.LogInformation($"Getting yearly performance for portfolio {portfolioId}, year {year}");
                var result = new List<YearlyPerformance>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectYearlyPerformanceAllAccounts", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // Portfolio and year are the only inputs; the procedure covers all
                        // accounts of the portfolio.
                        command.Parameters.Add(new SqlParameter("@Year", SqlDbType.Int) { Value = year });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Twelve columns are read: two strings and ten decimals, none
                                // NULL-checked. EarningPercentage is not a column; it is derived
                                // after all rows are read.
                                var row = new YearlyPerformance
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    Quantity = reader.GetDecimal(reader.GetOrdinal("Quantity")),
                                    YearBeginPrice = reader.GetDecimal(reader.GetOrdinal("YearBeginPrice")),
                                    YearEndPrice = reader.GetDecimal(reader.GetOrdinal("YearEndPrice")),
                                    YearOpeningMV = reader.GetDecimal(reader.GetOrdinal("YearOpeningMV")),
                                    YearClosingMV = reader.GetDecimal(reader.GetOrdinal("YearClosingMV")),
                                    MVChange = reader.GetDecimal(reader.GetOrdinal("MVChange")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    NetCapitalGains = reader.GetDecimal(reader.GetOrdinal("NetCapitalGains")),
                                    YearlyEarning = reader.GetDecimal(reader.GetOrdinal("YearlyEarning"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                // Calculate total earnings for percentage calculation
                decimal totalEarnings = result.Sum(r => r.YearlyEarning);
                // Each share is YearlyEarning / totalEarnings * 100, rounded to two places. With
                // earnings 300, 100 and -150, the total is 250 and the shares are 120.00, 40.00
                // and -60.00. When the earnings sum to exactly 0, every share is 0 instead of a
                // DivideByZeroException.
                foreach (var item in result)
                {
                    // Math.Round on a decimal with two digits uses banker's rounding by default,
                    // so 12.345 becomes 12.34 and 12.355 becomes 12.36. The rounded shares may
                    // therefore sum to slightly more or less than 100.
                    item.EarningPercentage = totalEarnings != 0 ? Math.Round(item.YearlyEarning / totalEarnings * 100, 2) : 0;
                }

                // For an empty list the sum is 0 and the loop body never runs. Both branches then
                // answer 200 with the list, the empty one only adding a warning line.
                if (!result.Any())
                {
                    _logger.LogWarning($"No yearly performance data found for portfolio {portfolioId}, year {year}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting yearly performance for portfolio {portfolioId}, year {year}");
                return StatusCode(500, $"Error getting yearly performance: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/yearly-performance/{portfolioId}/{accountId}/{year}, which is
        /// told apart from the all-accounts route by its extra segment. It runs
        /// usp_SelectYearlyPerformance and derives EarningPercentage the same way over this
        /// account's rows.
        /// </summary>
        [HttpGet("yearly-performance/{portfolioId}/{accountId}/{year}")]
        public async Task<IActionResult> GetYearlyPerformanceByAccount(int portfolioId, int accountId, int year)
        {
            try
            {
                // portfolioId appears only in this log line; the procedure is called with the
                // account and year alone.
                _logger.LogInformation($"Getting yearly performance for portfolio {portfolioId}, account {accountId}, year {year}");
                var result = new List<YearlyPerformance>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectYearlyPerformance", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        // Only @AccountId and @Year are sent, so the result depends on the account
                        // id whatever portfolio id the route carries.
                        command.Parameters.Add(new SqlParameter("@Year", SqlDbType.Int) { Value = year });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Same twelve-column mapping as the all-accounts action, with
                                // every column required to be non-NULL.
                                var row = new YearlyPerformance
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    Quantity = reader.GetDecimal(reader.GetOrdinal("Quantity")),
                                    YearBeginPrice = reader.GetDecimal(reader.GetOrdinal("YearBeginPrice")),
                                    YearEndPrice = reader.GetDecimal(reader.GetOrdinal("YearEndPrice")),
                                    YearOpeningMV = reader.GetDecimal(reader.GetOrdinal("YearOpeningMV")),
                                    YearClosingMV = reader.GetDecimal(reader.GetOrdinal("YearClosingMV")),
                                    MVChange = reader.GetDecimal(reader.GetOrdinal("MVChange")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    NetCapitalGains = reader.GetDecimal(reader.GetOrdinal("NetCapitalGains")),
                                    YearlyEarning = reader.GetDecimal(reader.GetOrdinal("YearlyEarning"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                // Calculate total earnings for percentage calculation
                decimal totalEarnings = result.Sum(r => r.YearlyEarning);
                // Shares are relative to this account's total only. A security earning 50 out of
                // an account total of 200 gets 25.00 here, whatever its share across the
                // portfolio.
                foreach (var item in result)
                {
                    item.EarningPercentage = totalEarnings != 0 ? Math.Round(item.YearlyEarning / totalEarnings * 100, 2) : 0;
                }

                // An empty result again answers 200 with an empty array, logging a warning that
                // names the account and year.
                if (!result.Any())
                {
                    _logger.LogWarning($"No yearly performance data found for account {accountId}, year {year}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting yearly performance for account {accountId}, year {year}");
                return StatusCode(500, $"Error getting yearly performance: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/missing-prices via usp_SelectMissingPricesReport, which takes no
        /// parameters. It returns every row as a bare array and answers 200 even when the list is
        /// empty.
        /// </summary>
        [HttpGet("missing-prices")]
        public async Task<IActionResult> GetMissingPricesReport()
        {
            try
            {
                _logger.LogInformation("Getting missing prices report");
                var result = new List<MissingPricesReport>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectMissingPricesReport", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Ten label and count pairs are read with GetInt32, which requires
                                // int columns and non-NULL values. Description is the only
                                // nullable field. TotalCount and Status are taken as returned, not
                                // derived from the counts.
                                var row = new MissingPricesReport
                                {
                                    SecurityId = reader.GetInt32(reader.GetOrdinal("SecurityId")),
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? null : reader.GetString(reader.GetOrdinal("Description")),
                                    Year1Label = reader.GetInt32(reader.GetOrdinal("Year1Label")),
                                    Year2Label = reader.GetInt32(reader.GetOrdinal("Year2Label")),
                                    Year3Label = reader.GetInt32(reader.GetOrdinal("Year3Label")),
                                    Year4Label = reader.GetInt32(reader.GetOrdinal("Year4Label")),
                                    Year5Label = reader.GetInt32(reader.GetOrdinal("Year5Label")),
                                    Year6Label = reader.GetInt32(reader.GetOrdinal("Year6Label")),
                                    Year7Label = reader.GetInt32(reader.GetOrdinal("Year7Label")),
                                    Year8Label = reader.GetInt32(reader.GetOrdinal("Year8Label")),
                                    Year9Label = reader.GetInt32(reader.GetOrdinal("Year9Label")),
                                    Year10Label = reader.GetInt32(reader.GetOrdinal("Year10Label")),
                                    Year1Count = reader.GetInt32(reader.GetOrdinal("Year1Count")),
                                    Year2Count = reader.GetInt32(reader.GetOrdinal("Year2Count")),
                                    Year3Count = reader.GetInt32(reader.GetOrdinal("Year3Count")),
                                    Year4Count = reader.GetInt32(reader.GetOrdinal("Year4Count")),
                                    Year5Count = reader.GetInt32(reader.GetOrdinal("Year5Count")),
                                    Year6Count = reader.GetInt32(reader.GetOrdinal("Year6Count")),
                                    Year7Count = reader.GetInt32(reader.GetOrdinal("Year7Count")),
                                    Year8Count = reader.GetInt32(reader.GetOrdinal("Year8Count")),
                                    Year9Count = reader.GetInt32(reader.GetOrdinal("Year9Count")),
                                    Year10Count = reader.GetInt32(reader.GetOrdinal("Year10Count")),
                                    TotalCount = reader.GetInt32(reader.GetOrdinal("TotalCount")),
                                    Status = reader.GetString(reader.GetOrdinal("Status"))
                                };

                                result.Add(row);
                            }
                        }
                    }
                }

                // Logs the row count, which is 0 for an empty report since no warning branch
                // exists here.
                _logger.LogInformation($"Retrieved {result.Count} securities for missing prices report");
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting missing prices report");
                return StatusCode(500, $"Error getting missing prices report: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/GetSecuritySectorDetails/{portfolioId} by passing null for the
        /// account, which the shared method sends to the procedure as SQL NULL.
        /// </summary>
        [HttpGet("GetSecuritySectorDetails/{portfolioId}")]
        public async Task<IActionResult> GetSecuritySectorDetails(int portfolioId)
        {
            return await GetSecuritySectorDetailsInternal(portfolioId, null);
        }

        /// <summary>
        /// Handles the same report narrowed to one account; the literal account segment keeps the
        /// two routes apart.
        /// </summary>
        [HttpGet("GetSecuritySectorDetails/{portfolioId}/account/{accountId}")]
        public async Task<IActionResult> GetSecuritySectorDetailsForAccount(int portfolioId, int accountId)
        {
            return await GetSecuritySectorDetailsInternal(portfolioId, accountId);
        }

        /// <summary>
        /// Shared by both public actions. Being private, it is not reachable as an action itself.
        /// The nullable accountId is the only difference between the two calls.
        /// </summary>
        private async Task<IActionResult> GetSecuritySectorDetailsInternal(int portfolioId, int? accountId)
        {
            try
            {
                // accountId?.ToString() ?? "all" logs the word all when no account was given,
                // instead of an empty spot.
                _logger.LogInformation($"Getting security sector details for portfolio {portfolioId}, account {accountId?.ToString() ?? "all"}");
                var result = new List<SecuritySectorDetailsRow>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("GetSecuritySectorDetails", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // The (object) cast lets the boxed int and DBNull.Value share one type in
                        // the conditional. A null accountId is sent as an explicit SQL NULL for
                        // @AccountId.
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId.HasValue ? (object)accountId.Value : DBNull.Value });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Seven required columns are read: SecurityId, SectorId and
                                // SectorSortOrder as int, MarketValue as decimal and three
                                // strings, none NULL-checked. The rows are returned in the order
                                // the procedure produces them, with no sorting by SectorSortOrder
                                // here.
                                var row = new SecuritySectorDetailsRow
                                {
                                    SecurityId = reader.GetInt32(reader.GetOrdinal("SecurityId")),
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    SectorId = reader.GetInt32(reader.GetOrdinal("SectorId")),
                                    SectorDescription = reader.GetString(reader.GetOrdinal("SectorDescription")),
                                    SectorSortOrder = reader.GetInt32(reader.GetOrdinal("SectorSortOrder")),
                                    MarketValue = reader.GetDecimal(reader.GetOrdinal("MarketValue"))
                                };
                                result.Add(row);
                                // Per-row lines go out at Debug level, so they appear only when
                                // logging for this category is configured down to Debug.
                                _logger.LogDebug($"Read row: Security={row.Symbol}, Sector={row.SectorDescription}, Value={row.MarketValue}");
                            }
                        }
                    }
                }

                _logger.LogInformation($"Retrieved {result.Count} security sector detail rows");
                // A bare array with 200 even when empty; there is no 404 branch in this report.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Logged with the portfolio id only, so failures for the account variant do not
                // show which account was asked for.
                _logger.LogError(ex, $"Error getting security sector details for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting security sector details: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/yearly-inc-exp/{portfolioId}/{startingYear}/{numberOfYears} via
        /// usp_YearlyIncExp, returning one row per year as a bare array. The answer is 200 even
        /// when empty.
        /// </summary>
        [HttpGet("yearly-inc-exp/{portfolioId}/{startingYear}/{numberOfYears}")]
        public async Task<IActionResult> GetYearlyIncExp(int portfolioId, int startingYear, int numberOfYears)
        {
            try
            {
                _logger.LogInformation($"Getting yearly income/expense report for portfolio {portfolioId}, starting year {startingYear}, number of years {numberOfYears}");
                var result = new List<YearlyIncExpReport>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_YearlyIncExp", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        command.Parameters.Add(new SqlParameter("@StartingYear", SqlDbType.Int) { Value = startingYear });
                        // numberOfYears is passed unchecked, so 0 or a negative count reaches the
                        // procedure, which decides what to return.
                        command.Parameters.Add(new SqlParameter("@NumberOfYears", SqlDbType.Int) { Value = numberOfYears });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Fourteen fields per row. InflationIndex and AdjustedNet are the
                                // only nullable ones and stay null on NULL. TotalIncome,
                                // TotalExpense and NetAmount are read as returned, so nothing here
                                // checks that they match their components.
                                var row = new YearlyIncExpReport
                                {
                                    Year = reader.GetInt32(reader.GetOrdinal("Year")),
                                    PayrollIncome = reader.GetDecimal(reader.GetOrdinal("PayrollIncome")),
                                    DividendIncome = reader.GetDecimal(reader.GetOrdinal("DividendIncome")),
                                    OptionsIncome = reader.GetDecimal(reader.GetOrdinal("OptionsIncome")),
                                    CapitalGainsIncome = reader.GetDecimal(reader.GetOrdinal("CapitalGainsIncome")),
                                    OtherIncome = reader.GetDecimal(reader.GetOrdinal("OtherIncome")),
                                    TotalIncome = reader.GetDecimal(reader.GetOrdinal("TotalIncome")),
                                    MandatoryExpense = reader.GetDecimal(reader.GetOrdinal("MandatoryExpense")),
                                    DiscretionaryExpense = reader.GetDecimal(reader.GetOrdinal("DiscretionaryExpense")),
                                    LeisureExpense = reader.GetDecimal(reader.GetOrdinal("LeisureExpense")),
                                    TotalExpense = reader.GetDecimal(reader.GetOrdinal("TotalExpense")),
                                    NetAmount = reader.GetDecimal(reader.GetOrdinal("NetAmount")),
                                    InflationIndex = reader.IsDBNull(reader.GetOrdinal("InflationIndex")) ? null : reader.GetDecimal(reader.GetOrdinal("InflationIndex")),
                                    AdjustedNet = reader.IsDBNull(reader.GetOrdinal("AdjustedNet")) ? null : reader.GetDecimal(reader.GetOrdinal("AdjustedNet"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                _logger.LogInformation($"Retrieved {result.Count} yearly income/expense records");
                // Returns the rows in procedure order; the log line above records how many years
                // came back.
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting yearly income/expense report for portfolio {portfolioId}");
                return StatusCode(500, $"Error getting yearly income/expense report: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/time-weighted-return/{portfolioId}/{asOfDate} via
        /// usp_SelectTimeWeightedReturnAllAccounts. asOfDate binds from the route segment as a
        /// DateTime. An empty result answers 200 with an empty array.
        /// </summary>
        [HttpGet("time-weighted-return/{portfolioId}/{asOfDate}")]
        public async Task<IActionResult> GetTimeWeightedReturnAllAccounts(int portfolioId, DateTime asOfDate)
        {
            try
            {
                // The yyyy-MM-dd format in the log drops any time of day carried by the bound
                // value.
                _logger.LogInformation($"Getting time-weighted return for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                var result = new List<TimeWeightedReturn>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectTimeWeightedReturnAllAccounts", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // SqlDbType.Date carries no time of day, so any time part in asOfDate is
                        // dropped on the way to the procedure.
                        command.Parameters.Add(new SqlParameter("@AsOfDate", SqlDbType.Date) { Value = asOfDate });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Fourteen columns are read: two strings and twelve decimals, none
                                // NULL-checked. TWRPercent and TotalReturn are taken from the
                                // procedure rather than computed here.
                                var row = new TimeWeightedReturn
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    OpeningQuantity = reader.GetDecimal(reader.GetOrdinal("OpeningQuantity")),
                                    EndingQuantity = reader.GetDecimal(reader.GetOrdinal("EndingQuantity")),
                                    BeginningCost = reader.GetDecimal(reader.GetOrdinal("BeginningCost")),
                                    BeginningMV = reader.GetDecimal(reader.GetOrdinal("BeginningMV")),
                                    EndingMV = reader.GetDecimal(reader.GetOrdinal("EndingMV")),
                                    MVChange = reader.GetDecimal(reader.GetOrdinal("MVChange")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    NetCapitalGains = reader.GetDecimal(reader.GetOrdinal("NetCapitalGains")),
                                    TotalReturn = reader.GetDecimal(reader.GetOrdinal("TotalReturn")),
                                    NetCashFlows = reader.GetDecimal(reader.GetOrdinal("NetCashFlows")),
                                    TWRPercent = reader.GetDecimal(reader.GetOrdinal("TWRPercent"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                // Both branches answer 200 with the list; the empty one only adds a warning with
                // the portfolio and date.
                if (!result.Any())
                {
                    _logger.LogWarning($"No time-weighted return data found for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting time-weighted return for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                return StatusCode(500, $"Error getting time-weighted return: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/time-weighted-return/{portfolioId}/{accountId}/{asOfDate}, which
        /// is told apart from the all-accounts route by its extra segment. It runs
        /// usp_SelectTimeWeightedReturn with the account and date only.
        /// </summary>
        [HttpGet("time-weighted-return/{portfolioId}/{accountId}/{asOfDate}")]
        public async Task<IActionResult> GetTimeWeightedReturnByAccount(int portfolioId, int accountId, DateTime asOfDate)
        {
            try
            {
                _logger.LogInformation($"Getting time-weighted return for portfolio {portfolioId}, account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                var result = new List<TimeWeightedReturn>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectTimeWeightedReturn", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // portfolioId is not sent; the account id and date alone select the rows.
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        command.Parameters.Add(new SqlParameter("@AsOfDate", SqlDbType.Date) { Value = asOfDate });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Same fourteen-column mapping as the all-accounts action, written
                                // out separately.
                                var row = new TimeWeightedReturn
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    OpeningQuantity = reader.GetDecimal(reader.GetOrdinal("OpeningQuantity")),
                                    EndingQuantity = reader.GetDecimal(reader.GetOrdinal("EndingQuantity")),
                                    BeginningCost = reader.GetDecimal(reader.GetOrdinal("BeginningCost")),
                                    BeginningMV = reader.GetDecimal(reader.GetOrdinal("BeginningMV")),
                                    EndingMV = reader.GetDecimal(reader.GetOrdinal("EndingMV")),
                                    MVChange = reader.GetDecimal(reader.GetOrdinal("MVChange")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    NetCapitalGains = reader.GetDecimal(reader.GetOrdinal("NetCapitalGains")),
                                    TotalReturn = reader.GetDecimal(reader.GetOrdinal("TotalReturn")),
                                    NetCashFlows = reader.GetDecimal(reader.GetOrdinal("NetCashFlows")),
                                    TWRPercent = reader.GetDecimal(reader.GetOrdinal("TWRPercent"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No time-weighted return data found for account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting time-weighted return for account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                // The log names the account and date; the client gets the exception message with a
                // 500.
                return StatusCode(500, $"Error getting time-weighted return: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/overall-return-analysis/{portfolioId}/{asOfDate} via
        /// usp_SelectOverallReturnAnalysisAllAccounts. It returns one row per security as a bare
        /// array, and 200 even when empty.
        /// </summary>
        [HttpGet("overall-return-analysis/{portfolioId}/{asOfDate}")]
        public async Task<IActionResult> GetOverallReturnAnalysisAllAccounts(int portfolioId, DateTime asOfDate)
        {
            try
            {
                _logger.LogInformation($"Getting overall return analysis for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                var result = new List<OverallReturnAnalysis>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectOverallReturnAnalysisAllAccounts", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", SqlDbType.Int) { Value = portfolioId });
                        // As with the time-weighted return, the date is sent as SqlDbType.Date, so
                        // only its calendar date reaches the procedure.
                        command.Parameters.Add(new SqlParameter("@AsOfDate", SqlDbType.Date) { Value = asOfDate });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Fifteen columns are read. AcquisitionDate uses GetDateTime and
                                // DaysHeld uses GetInt32, while YearsHeld and the amounts are
                                // decimals. None are NULL-checked, so a security with no
                                // acquisition date in the procedure output fails the whole request
                                // with a 500.
                                var row = new OverallReturnAnalysis
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    AcquisitionDate = reader.GetDateTime(reader.GetOrdinal("AcquisitionDate")),
                                    DaysHeld = reader.GetInt32(reader.GetOrdinal("DaysHeld")),
                                    YearsHeld = reader.GetDecimal(reader.GetOrdinal("YearsHeld")),
                                    CurrentQuantity = reader.GetDecimal(reader.GetOrdinal("CurrentQuantity")),
                                    CurrentCostBasis = reader.GetDecimal(reader.GetOrdinal("CurrentCostBasis")),
                                    CurrentMarketValue = reader.GetDecimal(reader.GetOrdinal("CurrentMarketValue")),
                                    UnrealizedGain = reader.GetDecimal(reader.GetOrdinal("UnrealizedGain")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    TotalRealizedGains = reader.GetDecimal(reader.GetOrdinal("TotalRealizedGains")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    TotalReturn = reader.GetDecimal(reader.GetOrdinal("TotalReturn")),
                                    TotalReturnPercent = reader.GetDecimal(reader.GetOrdinal("TotalReturnPercent")),
                                    AnnualizedReturnPercent = reader.GetDecimal(reader.GetOrdinal("AnnualizedReturnPercent"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                // Empty results answer 200 with an empty array after a warning, matching the other
                // return reports.
                if (!result.Any())
                {
                    _logger.LogWarning($"No overall return analysis data found for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting overall return analysis for portfolio {portfolioId}, as of date {asOfDate:yyyy-MM-dd}");
                return StatusCode(500, $"Error getting overall return analysis: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles GET api/Report/overall-return-analysis/{portfolioId}/{accountId}/{asOfDate} via
        /// usp_SelectOverallReturnAnalysis. It sends only the account and date, and maps rows
        /// exactly like the all-accounts action.
        /// </summary>
        [HttpGet("overall-return-analysis/{portfolioId}/{accountId}/{asOfDate}")]
        public async Task<IActionResult> GetOverallReturnAnalysisByAccount(int portfolioId, int accountId, DateTime asOfDate)
        {
            try
            {
                _logger.LogInformation($"Getting overall return analysis for portfolio {portfolioId}, account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                var result = new List<OverallReturnAnalysis>();

                using (var connection = _context.Database.GetDbConnection() as SqlConnection)
                {
                    await connection.OpenAsync();

                    using (var command = new SqlCommand("usp_SelectOverallReturnAnalysis", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // portfolioId from the route is used only in the request log line; the
                        // procedure receives @AccountId and @AsOfDate.
                        command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                        command.Parameters.Add(new SqlParameter("@AsOfDate", SqlDbType.Date) { Value = asOfDate });

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Same fifteen-column mapping as the all-accounts action; a change
                                // to OverallReturnAnalysis or to either procedure's columns must
                                // be made in both initializers.
                                var row = new OverallReturnAnalysis
                                {
                                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                    SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                    AcquisitionDate = reader.GetDateTime(reader.GetOrdinal("AcquisitionDate")),
                                    DaysHeld = reader.GetInt32(reader.GetOrdinal("DaysHeld")),
                                    YearsHeld = reader.GetDecimal(reader.GetOrdinal("YearsHeld")),
                                    CurrentQuantity = reader.GetDecimal(reader.GetOrdinal("CurrentQuantity")),
                                    CurrentCostBasis = reader.GetDecimal(reader.GetOrdinal("CurrentCostBasis")),
                                    CurrentMarketValue = reader.GetDecimal(reader.GetOrdinal("CurrentMarketValue")),
                                    UnrealizedGain = reader.GetDecimal(reader.GetOrdinal("UnrealizedGain")),
                                    TotalDividends = reader.GetDecimal(reader.GetOrdinal("TotalDividends")),
                                    TotalRealizedGains = reader.GetDecimal(reader.GetOrdinal("TotalRealizedGains")),
                                    NetOptionsAmount = reader.GetDecimal(reader.GetOrdinal("NetOptionsAmount")),
                                    TotalReturn = reader.GetDecimal(reader.GetOrdinal("TotalReturn")),
                                    TotalReturnPercent = reader.GetDecimal(reader.GetOrdinal("TotalReturnPercent")),
                                    AnnualizedReturnPercent = reader.GetDecimal(reader.GetOrdinal("AnnualizedReturnPercent"))
                                };
                                result.Add(row);
                            }
                        }
                    }
                }

                if (!result.Any())
                {
                    _logger.LogWarning($"No overall return analysis data found for account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                    return Ok(result);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting overall return analysis for account {accountId}, as of date {asOfDate:yyyy-MM-dd}");
                // Any failure from opening, execution or a row read ends here with the account and
                // date logged and a 500 returned.
                return StatusCode(500, $"Error getting overall return analysis: {ex.Message}");
            }
        }
    }
}
