/*
 * Fetches month-end end-of-day prices that the database reports as missing, one security and date
 * at a time, from the TwelveData end-of-day endpoint. StartFetchingPrices marks the service
 * running, creates a cancellation source and launches FetchMissingPricesAsync on the thread pool;
 * that loop loads the missing pairs from a stored procedure, then per pair charges the in-memory
 * daily quota, calls the API, and stores the price or records the error through stored procedures,
 * pausing between calls. The cancellation source is the shared stop signal: StopFetchingPrices,
 * the quota check and a credit-exhausted reply all cancel it.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;

namespace portBE.Services
{
    /// <summary>
    /// Service for fetching historical month-end prices from TwelveData API
    /// Rate limit: 8 calls per minute, 800 calls per day
    /// </summary>
    public class TwelveDataService
    {
        /// <summary>
        /// Used to open a fresh DI scope for each database step, so every query and insert gets its
        /// own ApplicationDbContext instead of one held by this service.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<TwelveDataService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Created once from the factory and reused for every API request.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Counts calls charged against the daily quota; only changed inside the lock in
        /// WaitForRateLimit and held in this instance alone, so a new instance starts again at
        /// zero.
        /// </summary>
        private int _callsToday = 0;
        /// <summary>
        /// Set by StartFetchingPrices and cleared by StopFetchingPrices, by the missing-key exit,
        /// or by the end of the run it belongs to; while set, a second start is refused.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Replaced on each start; its token is handed to the background loop, and cancelling it is
        /// how Stop, the quota check and a credit-exhausted reply end the run.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        // Rate limiting: 8 calls per minute, 800 calls per day
        private readonly object _rateLimitLock = new object();
        private readonly int _maxCallsPerMinute = 8;
        private readonly int _maxCallsPerDay = 700; // Max 800, but use 700 for safety margin
        /// <summary>
        /// At 8 seconds per call plus request time, a run that reaches 700 calls takes at least
        /// about 93 minutes (700 × 8 s = 5600 s).
        /// </summary>
        private readonly int _delayBetweenCallsMs = 8000; // 1 minute / 8 calls = 7.5 seconds, use 8 seconds for safety
        /// <summary>
        /// UTC date of the last counter reset; compared with today's UTC date so the count clears
        /// at the first call after midnight UTC.
        /// </summary>
        private DateTime _lastResetDate = DateTime.UtcNow.Date;
        
        public TwelveDataService(
            IServiceScopeFactory scopeFactory,
            ILogger<TwelveDataService> logger,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _configuration = configuration;
            _httpClient = httpClientFactory.CreateClient();
        }

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Charges one call to the daily quota before each request, resetting the count when the
        /// UTC date has moved on. At the limit it cancels the shared source and throws; the loop
        /// recognises that exception by its "Daily API limit" text, so other wording would be
        /// handled as an ordinary per-date error. Example: with 699 calls made, the next becomes
        /// call #700 and proceeds; the one after that throws.
        /// </summary>
        private async Task WaitForRateLimit(CancellationToken cancellationToken)
        {
            lock (_rateLimitLock)
            {
                var currentDate = DateTime.UtcNow.Date;
                
                if (currentDate > _lastResetDate)
                {
                    _callsToday = 0;
                    _lastResetDate = currentDate;
                    _logger.LogInformation("Daily API call counter reset");
                }

                if (_callsToday >= _maxCallsPerDay)
                {
                    _logger.LogWarning($"Daily rate limit reached ({_callsToday}/{_maxCallsPerDay}). Process stopped.");
                    _cancellationTokenSource?.Cancel();
                    throw new InvalidOperationException($"Daily API limit of {_maxCallsPerDay} calls reached. Process stopped.");
                }

                // Incremented before the request is sent, so a call that later fails on the
                // network still counts toward the quota.
                _callsToday++;
                _logger.LogInformation($"API call #{_callsToday} of {_maxCallsPerDay} today");
            }
        }

        /// <summary>
        /// Start the price fetching process in the background
        /// </summary>
        /// <param name="positionOnly">If true, only fetch prices for securities that are currently held</param>
        /// <returns>Tuple with success status and message</returns>
        public async Task<(bool success, string message)> StartFetchingPrices(bool positionOnly = false)
        {
            // Atomically sets the flag and returns its previous value, so of two concurrent starts
            // only one sees false and goes on.
            if (Interlocked.Exchange(ref _isRunning, true))
            {
                return (false, "Price fetching process is already running");
            }

            try
            {
                _isRunning = true;
                // A new source per run; the loop's token comes from it, and the finally block in
                // FetchMissingPricesAsync compares against whichever source is current.
                _cancellationTokenSource = new CancellationTokenSource();

                // Start the background task
                _ = Task.Run(() => FetchMissingPricesAsync(_cancellationTokenSource.Token, positionOnly));

                // Reports only that the loop was launched; its outcome appears in the log, not in
                // this return value.
                return (true, "Price fetching process started successfully");
            }
            catch (Exception ex)
            {
                // Reached only if creating the source or scheduling the task throws; clearing the
                // flag lets a later start try again.
                _isRunning = false;
                _logger.LogError(ex, "Error starting price fetching process");
                return (false, $"Error starting process: {ex.Message}");
            }
        }

        /// <summary>
        /// Stop the price fetching process
        /// </summary>
        public async Task<(bool success, string message)> StopFetchingPrices()
        {
            // Checks the flag only; a run that has already finished has cleared it and gets this
            // reply.
            if (!_isRunning)
            {
                return (false, "Price fetching process is not running");
            }

            try
            {
                _cancellationTokenSource?.Cancel();
                // The flag clears at once, while the loop stops only at its next cancellation
                // check or when its pending request or delay is cancelled, so a new start can
                // overlap the tail of the old loop.
                _isRunning = false;
                return (true, "Price fetching process stopped");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping price fetching process");
                return (false, $"Error stopping process: {ex.Message}");
            }
        }



        /// <summary>
        /// Makes one pass over the pairs found at the start. Per pair: quota check, API call, then
        /// save on success or record the error on failure, then the fixed pause. Outcomes are
        /// tallied as success, skipped or error; quota or credit exhaustion and cancellation end
        /// the loop without recording the current date.
        /// </summary>
        private async Task FetchMissingPricesAsync(CancellationToken cancellationToken, bool positionOnly = false)
        {
            try
            {
                _logger.LogInformation("Starting to fetch missing month-end prices" + (positionOnly ? " (position-only mode)" : ""));

                // Get API key from configuration
                var apiKey = _configuration["TwelveData:ApiKey"];
                // With no key nothing is fetched and no quota is used; the flag is cleared here
                // and again by the finally block.
                if (string.IsNullOrEmpty(apiKey))
                {
                    _logger.LogError("TwelveData API key not configured");
                    _isRunning = false;
                    return;
                }

                // Query for missing month-end prices
                var missingPrices = await GetMissingMonthEndPrices(positionOnly);

                _logger.LogInformation($"Found {missingPrices.Count} missing month-end prices");

                int successCount = 0;
                int errorCount = 0;
                int skippedCount = 0;
                // Process each missing price
                foreach (var missing in missingPrices)
                {
                    // Checked before each pair, so a cancel that lands during a save is noticed
                    // before another call is charged.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Price fetching process cancelled");
                        break;
                    }

                    try
                    {
                        // Wait for rate limit
                        await WaitForRateLimit(cancellationToken);

                        // Fetch price from API
                        var result = await FetchPriceFromAPI(missing.Symbol, missing.MissingMonthEndDate, apiKey, cancellationToken);

                        if (result.success)
                        {
                            // Success - save to database with additional data
                            await SavePrice(
                                missing.SecurityId,
                                missing.Symbol,
                                missing.MissingMonthEndDate,
                                result.closePrice,
                                result.volume,
                                result.openPrice,
                                result.highPrice,
                                result.lowPrice
                            );
                            successCount++;
                            _logger.LogInformation($"Fetched price for {missing.Symbol} on {missing.MissingMonthEndDate:yyyy-MM-dd}: ${result.closePrice}");
                        }
                        else
                        {
                            // Error from API - log to database
                            await LogTwelveDataError(
                                missing.SecurityId,
                                missing.MissingMonthEndDate,
                                result.errorMessage ?? "Unknown error"
                            );
                            // Both branches have already recorded the error in the database; this
                            // test only picks the counter and log level, case-insensitively.
                            // Example: a message containing "No data" counts as skipped, while
                            // "Invalid symbol" counts as an error.
                            if (result.errorMessage?.Contains("no data", StringComparison.OrdinalIgnoreCase) == true ||
                                result.errorMessage?.Contains("404", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                skippedCount++;
                                _logger.LogWarning($"No data available for {missing.Symbol} on {missing.MissingMonthEndDate:yyyy-MM-dd} - Error logged to database");
                            }
                            else
                            {
                                errorCount++;
                                _logger.LogError($"Error fetching price for {missing.Symbol} on {missing.MissingMonthEndDate:yyyy-MM-dd}: {result.errorMessage} - Error logged to database");
                            }
                        }

                        // Delay between calls
                        await Task.Delay(_delayBetweenCallsMs, cancellationToken);
                    }
                    catch (InvalidOperationException ex) when (ex.Message.Contains("API credit limit exceeded") ||
                                                               ex.Message.Contains("Daily API limit"))
                    {
                        // Stop processing - API credits exhausted; the date is not recorded as an error, so the next run fetches it
                        _logger.LogError(ex, "API limit reached, stopping price fetching process");
                        // Matched by message text: "Daily API limit" comes from WaitForRateLimit
                        // and "API credit limit exceeded" from FetchPriceFromAPI; any other
                        // InvalidOperationException falls to the general handler below.
                        break;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Stopped while a call or the delay was in progress; the date is not recorded as an error
                        _logger.LogInformation("Price fetching process cancelled");
                        // The filter lets only cancellation of this run's token end the loop here.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Covers failures outside the API parsing itself, such as a failing save
                        // or error insert; the pair is still counted as an error and the loop goes
                        // on.
                        errorCount++;
                        _logger.LogError(ex, $"Exception fetching price for {missing.Symbol} on {missing.MissingMonthEndDate:yyyy-MM-dd}");
                        // Log the exception to database
                        try
                        {
                            // Wrapped in its own try so a database failure here does not leave the
                            // handler, which would end the whole run through the outer catch.
                            await LogTwelveDataError(
                                missing.SecurityId,
                                missing.MissingMonthEndDate,
                                ex.Message
                            );
                        }
                        catch (Exception logEx)
                        {
                            _logger.LogError(logEx, "Failed to log error to database");
                        }
                        
                        // Still delay to respect rate limits
                        await Task.Delay(_delayBetweenCallsMs, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                    }
                }

                // Sum of the three tallies; a pair that ended the loop by credit exhaustion or
                // cancellation during its call was charged but not tallied, so this can be one
                // lower than the calls charged.
                var totalAttempted = successCount + errorCount + skippedCount;
                _logger.LogInformation($"Price fetching completed. Success: {successCount}, Errors: {errorCount}, Skipped: {skippedCount}, Total API calls: {totalAttempted}");
            }
            catch (Exception ex)
            {
                // Reached when the missing-price query fails or something outside the per-pair
                // handlers throws; the run ends and the finally block still decides the flag.
                _logger.LogError(ex, "Fatal error in price fetching process");
            }
            finally
            {
                // Tokens compare equal only when they come from the same source, so only the run
                // whose source is still current clears the flag. Example: Stop, then Start creates
                // source B; when the old run A ends, its token differs from B's and the new run
                // stays marked as running.
                if (_cancellationTokenSource?.Token == cancellationToken)
                    _isRunning = false;
            }
        }

        private async Task<List<MissingMonthEndPrice>> GetMissingMonthEndPrices(bool positionOnly = false)
        {
            var result = new List<MissingMonthEndPrice>();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // Uses the context's own connection rather than a new one; the cast throws unless the
            // context runs on the SQL Server provider.
            using var connection = (SqlConnection)context.Database.GetDbConnection();
            await connection.OpenAsync();

            using var command = new SqlCommand("usp_SelectMissingMonthEndPricesExcludingErrors", connection);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 120; // 2 minutes timeout for large datasets
            
            command.Parameters.AddWithValue("@PositionOnly", positionOnly);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new MissingMonthEndPrice
                {
                    SecurityId = reader.GetInt32(reader.GetOrdinal("SecurityId")),
                    Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                    Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? null : reader.GetString(reader.GetOrdinal("Description")),
                    MissingMonthEndDate = reader.GetDateTime(reader.GetOrdinal("MissingMonthEndDate"))
                });
            }

            return result;
        }

        /// <summary>
        /// Requests one symbol's end-of-day record for one date and reduces the reply to a tuple:
        /// success with the close and optional volume, open, high and low, or failure with a
        /// message. The HTTP status code is not checked; only the body decides. Exceptions become
        /// failure tuples unless the token is cancelled, so cancellation and the credit-exhausted
        /// exception reach the caller.
        /// </summary>
        private async Task<(bool success, decimal closePrice, long? volume, decimal? openPrice, decimal? highPrice, decimal? lowPrice, string? errorMessage)> FetchPriceFromAPI(string symbol, DateTime date, string apiKey, CancellationToken cancellationToken)
        {
            try
            {
                // TwelveData API endpoint for historical EOD prices
                var dateStr = date.ToString("yyyy-MM-dd");
                // Symbol and date go into the query string as they are; the date is year-month-day
                // with dashes and no time part.
                var url = $"https://api.twelvedata.com/eod?symbol={symbol}&date={dateStr}&apikey={apiKey}";

                var response = await _httpClient.GetAsync(url, cancellationToken);
                var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);

                // Handle empty or null responses
                if (string.IsNullOrWhiteSpace(jsonResponse))
                {
                    return (false, 0, null, null, null, null, "Empty response from API");
                }

                // Try to parse the response
                System.Text.Json.JsonDocument jsonDoc;
                try
                {
                    jsonDoc = System.Text.Json.JsonDocument.Parse(jsonResponse);
                }
                catch (System.Text.Json.JsonException jsonEx)
                {
                    // Invalid JSON response
                    _logger.LogWarning($"Invalid JSON response for {symbol} on {dateStr}: {jsonResponse.Substring(0, Math.Min(100, jsonResponse.Length))}");
                    return (false, 0, null, null, null, null, "Invalid JSON response: " + jsonEx.Message);
                }

                // Disposes the parsed document on every return path out of this block.
                using (jsonDoc)
                {
                    var root = jsonDoc.RootElement;

                    // Check for error response: {"status":"error","message":"..."}
                    if (root.TryGetProperty("status", out var statusProp) && 
                        statusProp.GetString() == "error")
                    {
                        var errorMessage = root.TryGetProperty("message", out var msgProp) 
                            ? msgProp.GetString() : "Unknown error";
                        
                        // Check for API credit errors - these should stop the entire process
                        if (errorMessage != null && 
                            (errorMessage.Contains("run out of API credits", StringComparison.OrdinalIgnoreCase) ||
                             errorMessage.Contains("API credits were used", StringComparison.OrdinalIgnoreCase)))
                        {
                            _logger.LogError($"API credit limit exceeded: {errorMessage}");
                            // Cancelling before throwing makes the catch filter at the end of this
                            // method false, so the exception is not turned into a failure tuple
                            // and reaches the loop, which stops on its message.
                            _cancellationTokenSource?.Cancel();
                            throw new InvalidOperationException($"API credit limit exceeded: {errorMessage}");
                        }
                        
                        return (false, 0, null, null, null, null, errorMessage);
                    }

                    // Check for single error object: {"code":400,"message":"..."}
                    if (root.TryGetProperty("code", out var codeProp))
                    {
                        // GetInt32 throws if code is not an integer, and the outer catch returns
                        // that as a failure; codes other than 400 and 404 fall through to the
                        // close-price check.
                        var code = codeProp.GetInt32();
                        if (code == 404 || code == 400)
                        {
                            var errorMessage = root.TryGetProperty("message", out var msgProp)
                                ? msgProp.GetString() : "No data available";
                            return (false, 0, null, null, null, null, errorMessage);
                        }
                    }

                    // Try to extract close price and other data from successful response
                    if (root.TryGetProperty("close", out var priceElement))
                    {
                        // close is expected as a JSON string parsed with the invariant culture,
                        // e.g. "187.44" gives 187.44m; a JSON null becomes 0, while a non-numeric
                        // string or a number-typed value throws and is returned as a failure by
                        // the outer catch.
                        var price = decimal.Parse(priceElement.GetString() ?? "0", CultureInfo.InvariantCulture);

                        // Extract additional data
                        long? volume = null;
                        // Optional fields are kept only when present, non-null and parseable,
                        // otherwise left null; they are read with GetString, so a field sent as a
                        // JSON number rather than a string throws and fails the whole fetch. A
                        // volume such as "1500.5" does not parse as a long and stays null.
                        if (root.TryGetProperty("volume", out var volumeElement) && 
                            volumeElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                            long.TryParse(volumeElement.GetString(), out long vol))
                        {
                            volume = vol;
                        }

                        decimal? openPrice = null;
                        if (root.TryGetProperty("open", out var openElement) && 
                            openElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                            decimal.TryParse(openElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal open))
                        {
                            openPrice = open;
                        }

                        decimal? highPrice = null;
                        if (root.TryGetProperty("high", out var highElement) && 
                            highElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                            decimal.TryParse(highElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal high))
                        {
                            highPrice = high;
                        }

                        decimal? lowPrice = null;
                        if (root.TryGetProperty("low", out var lowElement) && 
                            lowElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                            decimal.TryParse(lowElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal low))
                        {
                            lowPrice = low;
                        }

                        return (true, price, volume, openPrice, highPrice, lowPrice, null);
                    }

                    // No valid price data found
                    return (false, 0, null, null, null, null, "No price data in response");
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Catches network, parse and other failures while the run is not cancelled; an
                // HttpClient timeout also lands here, since it does not cancel this token.
                _logger.LogError(ex, "Exception calling TwelveData API for " + symbol);
                return (false, 0, null, null, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Opens its own scope and context and calls usp_InsertPrice with positional parameters in
        /// a fixed order that must match the procedure; the data source is always "TwelveData".
        /// </summary>
        private async Task SavePrice(int securityId, string symbol, DateTime asOfDate, decimal closePrice, long? volume, decimal? openPrice, decimal? highPrice, decimal? lowPrice)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            var parameters = new[]
            {
                new SqlParameter("@SecurityId", securityId),
                new SqlParameter("@Symbol", symbol),
                new SqlParameter("@AsOfDate", asOfDate),
                new SqlParameter("@ClosePrice", closePrice),
                new SqlParameter("@Volume", volume ?? (object)DBNull.Value),
                new SqlParameter("@OpenPrice", openPrice ?? (object)DBNull.Value),
                new SqlParameter("@HighPrice", highPrice ?? (object)DBNull.Value),
                new SqlParameter("@LowPrice", lowPrice ?? (object)DBNull.Value),
                new SqlParameter("@DataSource", "TwelveData"),
                new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
            };

            await context.Database.ExecuteSqlRawAsync(
                "EXEC usp_InsertPrice @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Id OUTPUT",
                parameters);
        }

        /// <summary>
        /// Records a failed fetch for a security and date through usp_InsertTwelveDataError in its
        /// own scope. Messages longer than 500 characters are cut to their first 500, so a
        /// 620-character message loses its last 120.
        /// </summary>
        private async Task LogTwelveDataError(int securityId, DateTime asOfDate, string errorMessage)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            var parameters = new[]
            {
                new SqlParameter("@SecurityId", securityId),
                new SqlParameter("@AsOfDate", asOfDate),
                new SqlParameter("@ErrorMessage", errorMessage.Length > 500 ? errorMessage.Substring(0, 500) : errorMessage),
                new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
            };

            await context.Database.ExecuteSqlRawAsync(
                "EXEC usp_InsertTwelveDataError @SecurityId, @AsOfDate, @ErrorMessage, @Id OUTPUT",
                parameters);
        }
    }
}
