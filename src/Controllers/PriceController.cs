/*
 * Serves create, read, update and delete endpoints for price rows through stored procedures, and
 * imports month-end prices from posted CSV rows or from per-symbol text files in a folder. Imports
 * keep only rows dated on the last US market trading day of their month. That day is found by
 * walking back from the month's final calendar day past weekends and a computed holiday set, and
 * the row is stored with AsOfDate set to the month's last calendar day. The holiday set is a
 * static, lock-guarded cache shared by all requests and rebuilt whenever a different year is asked
 * for. Long-running imports report progress over SignalR to the one connection named in the
 * X-SignalR-ConnectionId request header, and send nothing when that header is absent.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using portBE.Models;
using portBE.Data;
using Microsoft.AspNetCore.SignalR;
using portBE.Services;
using System.IO;
using System.Globalization;
using YahooFinanceApi;

namespace portBE.Controllers
{
    /// <summary>
    /// Routes resolve under api/Price; each action wraps its database work in try/catch, logs the
    /// exception and answers with a 500 status instead of letting it escape.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PriceController : ControllerBase
    {
        /// <summary>
        /// Used only through its Database facade for raw stored procedure calls; no tracked entity
        /// sets are touched anywhere in this controller.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PriceController> _logger;
        /// <summary>
        /// Used only to push UpdateProgress and ProcessingComplete messages to a single client
        /// connection, never to broadcast to all clients.
        /// </summary>
        private readonly IHubContext<SecurityHub> _hubContext;

        public PriceController(ApplicationDbContext context, ILogger<PriceController> logger, IHubContext<SecurityHub> hubContext)
        {
            _context = context;
            _logger = logger;
            _hubContext = hubContext;
        }

        // Helper method to determine if a date is a US market trading day
        private static bool IsUSMarketTradingDay(DateTime date)
        {
            // Skip weekends
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                return false;

            // Check if it's a holiday
            lock (_holidayLock)
            {
                // Runs before the lookup so a date in a newly requested year gets that year's
                // holidays; EnsureHolidaysCached takes the same lock again, which Monitor allows
                // for the owning thread, so the rebuild and the check act as one unit.
                EnsureHolidaysCached(date.Year);
                // Compares date.Date so a time-of-day part, such as one parsed from a CSV
                // timestamp, does not stop a holiday from matching the midnight keys in the set.
                if (_usMarketHolidays.Contains(date.Date))
                    return false;
            }

            return true;
        }

        // Get the last trading day of a specific month and year
        private static DateTime GetLastTradingDayOfMonth(int year, int month)
        {
            // Start with the last day of the month
            DateTime lastDay = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            // Move backwards until we find a trading day
            while (!IsUSMarketTradingDay(lastDay))
            {
                // Steps back one day at a time and stops at the first weekday not in the holiday
                // set. Example: March 2024 ends on Sunday the 31st, the 30th is a Saturday and the
                // 29th is Good Friday, so the result is Thursday, March 28.
                lastDay = lastDay.AddDays(-1);
            }

            return lastDay;
        }

        // Cached list of US Market holidays to avoid recalculation
        private static readonly HashSet<DateTime> _usMarketHolidays = new HashSet<DateTime>();
        /// <summary>
        /// Year the holiday set was last built for; zero means nothing has been cached yet, since
        /// DateTime years start at 1.
        /// </summary>
        private static int _holidaysCachedYear = 0;
        /// <summary>
        /// Guards both the set and the cached year, because requests can call these static helpers
        /// in parallel and HashSet does not support concurrent modification.
        /// </summary>
        private static readonly object _holidayLock = new object();

        // Rebuild the cache when the requested year changes
        private static void EnsureHolidaysCached(int year)
        {
            lock (_holidayLock)
            {
                // Only one year is kept at a time, so requests that alternate between two years
                // rebuild the set on every switch.
                if (_holidaysCachedYear != year)
                {
                    // Clearing before refilling drops the previously cached span, so lookups see
                    // only the three years around the requested one.
                    _usMarketHolidays.Clear();
                    // Calculate holidays for current year and surrounding years to handle observed dates
                    for (int y = year - 1; y <= year + 1; y++)
                    {
                        // The loop also fills the neighbouring years into the same set; for 2024
                        // it adds the 2023, 2024 and 2025 holidays.
                        AddUSMarketHolidaysForYear(y);
                    }
                    // Recorded only after all three years are added, so an exception partway
                    // through leaves the old year number and the next call rebuilds from scratch.
                    _holidaysCachedYear = year;
                }
            }
        }

        // Add US Market holidays for a specific year
        private static void AddUSMarketHolidaysForYear(int year)
        {
            // New Year's Day - Jan 1 (or observed on Monday; on a Saturday the market does not close the Friday before)
            if (new DateTime(year, 1, 1).DayOfWeek != DayOfWeek.Saturday)
                AddHolidayWithObservance(year, 1, 1);

            // Martin Luther King Jr. Day - 3rd Monday of January
            AddNthWeekdayOfMonth(year, 1, DayOfWeek.Monday, 3);

            // Presidents' Day - 3rd Monday of February
            AddNthWeekdayOfMonth(year, 2, DayOfWeek.Monday, 3);

            // Good Friday - Friday before Easter Sunday
            DateTime easterSunday = CalculateEasterSunday(year);
            // Two days before Easter Sunday; for 2024 Easter is March 31, so Good Friday is March
            // 29.
            DateTime goodFriday = easterSunday.AddDays(-2);
            // Added as is, with no weekend shift, because this date is always a Friday.
            _usMarketHolidays.Add(goodFriday);

            // Memorial Day - Last Monday of May
            AddLastWeekdayOfMonth(year, 5, DayOfWeek.Monday);

            // Juneteenth - June 19 (added in 2021)
            if (year >= 2021)
            {
                // Years before 2021 get no June 19 entry, so trading-day checks for those years
                // treat that date as an ordinary day.
                AddHolidayWithObservance(year, 6, 19);
            }

            // Independence Day - July 4 (or observed)
            AddHolidayWithObservance(year, 7, 4);

            // Labor Day - 1st Monday of September
            AddNthWeekdayOfMonth(year, 9, DayOfWeek.Monday, 1);

            // Thanksgiving Day - 4th Thursday of November
            AddNthWeekdayOfMonth(year, 11, DayOfWeek.Thursday, 4);

            // Christmas Day - Dec 25 (or observed)
            AddHolidayWithObservance(year, 12, 25);
        }

        // Add a holiday with observance rules (if holiday falls on weekend, it's observed on nearest weekday)
        private static void AddHolidayWithObservance(int year, int month, int day)
        {
            // Built at midnight, matching the date-only keys that IsUSMarketTradingDay looks up.
            DateTime holiday = new DateTime(year, month, day);

            // If holiday falls on Saturday, observe on Friday
            if (holiday.DayOfWeek == DayOfWeek.Saturday)
            {
                // Example: July 4, 2026 is a Saturday, so Friday, July 3 is stored instead.
                _usMarketHolidays.Add(holiday.AddDays(-1));
            }
            // If holiday falls on Sunday, observe on Monday
            else if (holiday.DayOfWeek == DayOfWeek.Sunday)
            {
                // Example: December 25, 2022 is a Sunday, so Monday, December 26 is stored
                // instead.
                _usMarketHolidays.Add(holiday.AddDays(1));
            }
            else
            {
                _usMarketHolidays.Add(holiday);
            }
        }

        // Add nth weekday of a month (e.g., 3rd Monday of January)
        private static void AddNthWeekdayOfMonth(int year, int month, DayOfWeek dayOfWeek, int occurrence)
        {
            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            // Adding 7 before the modulo keeps the difference non-negative, giving 0 to 6 days
            // forward from the 1st. Example: November 1, 2024 is a Friday (5) and Thursday is 4,
            // so (4 - 5 + 7) % 7 = 6 points to November 7.
            int daysUntilTargetDay = ((int)dayOfWeek - (int)firstDayOfMonth.DayOfWeek + 7) % 7;
            // Each further occurrence adds a week, so the 4th Thursday is November 7 plus 21 days,
            // November 28; nothing checks that the result stays in the month, and the shown
            // callers pass occurrences 1, 3 or 4, which always fit.
            DateTime resultDate = firstDayOfMonth.AddDays(daysUntilTargetDay + (occurrence - 1) * 7);
            _usMarketHolidays.Add(resultDate);
        }

        // Add last weekday of a month (e.g., last Monday of May)
        private static void AddLastWeekdayOfMonth(int year, int month, DayOfWeek dayOfWeek)
        {
            DateTime lastDayOfMonth = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            // Counts back 0 to 6 days from the month's last day. Example: May 31, 2024 is a Friday
            // (5) and Monday is 1, so (5 - 1 + 7) % 7 = 4 and the stored date is May 27.
            int daysToSubtract = ((int)lastDayOfMonth.DayOfWeek - (int)dayOfWeek + 7) % 7;
            _usMarketHolidays.Add(lastDayOfMonth.AddDays(-daysToSubtract));
        }

        // Calculate Easter Sunday (required for Good Friday calculation)
        private static DateTime CalculateEasterSunday(int year)
        {
            // Integer-only Gregorian Easter computation in which every division truncates by
            // design. Traced for 2024: a = 10, b = 20, c = 24, d = 5, e = 0, f = 1, g = 6, h = 4,
            // i = 6, k = 0, l = 5, m = 0.
            int a = year % 19;
            int b = year / 100;
            int c = year % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            // The sum h + l - 7m + 114 packs month and day together: dividing by 31 gives 3 or 4
            // for March or April, and the remainder plus one is the day. For 2024 the sum is 123,
            // so month 3 and day 123 % 31 + 1 = 31, March 31.
            int month = (h + l - 7 * m + 114) / 31;
            int day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(year, month, day);
        }

        // GET: api/Price
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Price>>> GetPrices()
        {
            try
            {
                // The procedure's result set is mapped by column name onto Price, so its columns
                // must match the model's property names.
                var prices = await _context.Database.SqlQueryRaw<Price>("EXEC usp_SelectAllPrice").ToListAsync();

                // Clear security relationship to avoid circular references
                foreach (var price in prices)
                {
                    // Nulling the navigation before serialization keeps each item in the response
                    // to the price columns alone.
                    price.Security = null;
                }

                return Ok(prices);
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log; the caller gets a fixed message.
                _logger.LogError(ex, "Error retrieving prices");
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/Price/5
        [HttpGet("{id}")]
        public async Task<ActionResult<Price>> GetPrice(int id)
        {
            try
            {
                // The id travels as a bound SqlParameter rather than as text spliced into the EXEC
                // string.
                var idParameter = new SqlParameter("@Id", id);
                var prices = await _context.Database
                    .SqlQueryRaw<Price>("EXEC usp_SelectPrice @Id", idParameter)
                    .ToListAsync();

                // The procedure returns a result set, so its first row is taken; an empty set
                // yields null and a 404 response.
                var price = prices.FirstOrDefault();

                if (price == null)
                {
                    return NotFound();
                }

                // Clear security relationship to avoid circular references
                price.Security = null;

                return Ok(price);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/Price/BySymbol/AAPL
        [HttpGet("BySymbol/{symbol}")]
        public async Task<ActionResult<IEnumerable<Price>>> GetPricesBySymbol(string symbol)
        {
            try
            {
                // An unknown symbol produces an empty list returned with 200, not a 404.
                var symbolParameter = new SqlParameter("@Symbol", symbol);
                var prices = await _context.Database
                    .SqlQueryRaw<Price>("EXEC usp_SelectPriceBySymbol @Symbol", symbolParameter)
                    .ToListAsync();

                // Clear security relationship to avoid circular references
                foreach (var price in prices)
                {
                    price.Security = null;
                }

                return Ok(prices);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving prices for symbol {Symbol}", symbol);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/Price/EligibleSecurities
        [HttpGet("EligibleSecurities")]
        public async Task<ActionResult<IEnumerable<SecurityForPriceDTO>>> GetEligibleSecurities()
        {
            try
            {
                // Same procedure that supplies the list walked by both bulk import endpoints, so
                // this shows which securities those imports will visit.
                var securities = await _context.Database.SqlQueryRaw<SecurityForPriceDTO>("EXEC usp_SelectSecuritiesForPriceDownload").ToListAsync();

                return Ok(securities);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving eligible securities for price download");
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/Price
        [HttpPost]
        public async Task<ActionResult<Price>> PostPrice(PriceDTO priceDto)
        {
            try
            {
                var securityIdParam = new SqlParameter("@SecurityId", priceDto.SecurityId);
                var symbolParam = new SqlParameter("@Symbol", priceDto.Symbol);
                var asOfDateParam = new SqlParameter("@AsOfDate", priceDto.AsOfDate);
                var closePriceParam = new SqlParameter("@ClosePrice", priceDto.ClosePrice);
                // Null optional values become DBNull.Value, because SqlClient does not send a
                // parameter whose Value is a plain null as SQL NULL.
                var volumeParam = new SqlParameter("@Volume", priceDto.Volume ?? (object)DBNull.Value);
                var openPriceParam = new SqlParameter("@OpenPrice", priceDto.OpenPrice ?? (object)DBNull.Value);
                var highPriceParam = new SqlParameter("@HighPrice", priceDto.HighPrice ?? (object)DBNull.Value);
                var lowPriceParam = new SqlParameter("@LowPrice", priceDto.LowPrice ?? (object)DBNull.Value);
                // A missing data source defaults to NASDAQ here, while rows from ProcessPriceFile
                // are tagged FileImport.
                var dataSourceParam = new SqlParameter("@DataSource", priceDto.DataSource ?? "NASDAQ");
                // Output parameter that the procedure fills; its value is read back once the call
                // returns.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertUpdatePrice @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Id OUTPUT",
                    securityIdParam, symbolParam, asOfDateParam, closePriceParam, volumeParam, openPriceParam,
                    highPriceParam, lowPriceParam, dataSourceParam, idParam);

                // The cast throws if the procedure leaves the output as DBNull, which lands in the
                // catch and returns 500.
                var id = (int)idParam.Value;
                // Re-reads through GetPrice so the response body is the row as stored; a 404 or
                // 500 from that read is passed back unchanged.
                return await GetPrice(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating price");
                return StatusCode(500, "Internal server error");
            }
        }

        // PUT: api/Price/5
        [HttpPut("{id}")]
        public async Task<IActionResult> PutPrice(int id, PriceDTO priceDto)
        {
            // The route id must equal the body's Id; this runs before any database work, so a
            // mismatch returns 400 without a call.
            if (id != priceDto.Id)
            {
                return BadRequest();
            }

            try
            {
                var idParam = new SqlParameter("@Id", priceDto.Id);
                var securityIdParam = new SqlParameter("@SecurityId", priceDto.SecurityId);
                var symbolParam = new SqlParameter("@Symbol", priceDto.Symbol);
                var asOfDateParam = new SqlParameter("@AsOfDate", priceDto.AsOfDate);
                var closePriceParam = new SqlParameter("@ClosePrice", priceDto.ClosePrice);
                var volumeParam = new SqlParameter("@Volume", priceDto.Volume ?? (object)DBNull.Value);
                var openPriceParam = new SqlParameter("@OpenPrice", priceDto.OpenPrice ?? (object)DBNull.Value);
                var highPriceParam = new SqlParameter("@HighPrice", priceDto.HighPrice ?? (object)DBNull.Value);
                var lowPriceParam = new SqlParameter("@LowPrice", priceDto.LowPrice ?? (object)DBNull.Value);
                var dataSourceParam = new SqlParameter("@DataSource", priceDto.DataSource ?? "NASDAQ");

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePrice @Id, @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource",
                    idParam, securityIdParam, symbolParam, asOfDateParam, closePriceParam, volumeParam, openPriceParam,
                    highPriceParam, lowPriceParam, dataSourceParam);

                // Answers 204 with no body once the procedure call completes without an exception.
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // DELETE: api/Price/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePrice(int id)
        {
            try
            {
                var idParam = new SqlParameter("@Id", id);
                await _context.Database.ExecuteSqlRawAsync("EXEC usp_DeletePrice @Id", idParam);
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/Price/ProcessCsvData
        [HttpPost("ProcessCsvData")]
        public async Task<ActionResult> ProcessCsvData([FromBody] ProcessCsvDataRequest request)
        {
            try
            {
                // Names the SignalR connection that receives progress; without the header the
                // import still runs but sends no messages.
                var connectionId = Request.Headers["X-SignalR-ConnectionId"].FirstOrDefault();

                // Send progress update
                var progressMessage = $"Processing {request.CsvData.Count} records for {request.Symbol}";
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", progressMessage);
                }

                var processedCount = 0;
                var errorCount = 0;

                // Each row is saved before the next is read, so a failure late in the list leaves
                // earlier months already stored.
                foreach (var csvRow in request.CsvData)
                {
                    // Example: a row dated 2024-03-28 matches March 2024's last trading day and is
                    // saved with AsOfDate 2024-03-31, while a row dated 2024-03-27 is skipped.
                    try
                    {
                        // Parse and validate the date
                        if (DateTime.TryParse(csvRow.Date, out DateTime date))
                        {
                            // Get the last trading day of the month for validation
                            DateTime lastTradingDayOfMonth = GetLastTradingDayOfMonth(date.Year, date.Month);

                            // Get the actual last day of the month for storage
                            DateTime lastDayOfMonth = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

                            // Only process if the date matches the last trading day of the month
                            if (date.Date == lastTradingDayOfMonth.Date)
                            {
                                // Convert the CSV data to PriceDTO with AsOfDate as the last day of the month
                                var priceDto = new PriceDTO
                                {
                                    SecurityId = request.SecurityId,
                                    Symbol = request.Symbol,
                                    AsOfDate = lastDayOfMonth, // Store as last day of month
                                    ClosePrice = csvRow.Close,
                                    Volume = csvRow.Volume,
                                    OpenPrice = csvRow.Open,
                                    HighPrice = csvRow.High,
                                    LowPrice = csvRow.Low,
                                    DataSource = "NASDAQ"
                                };

                                // Save using existing PostPrice logic
                                if ((await PostPrice(priceDto)).Result is ObjectResult { StatusCode: 500 })
                                    throw new InvalidOperationException("Price could not be saved");
                                // Counts only month-end rows that were saved; rows whose date
                                // fails to parse or falls on another day change neither counter.
                                // Only a 500 ObjectResult from PostPrice counts as failure, so its
                                // other outcomes, such as a 404 from the re-read, are still
                                // counted here.
                                processedCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged with its raw date text and counted, and the loop
                        // moves on instead of aborting the request.
                        _logger.LogWarning(ex, "Error processing CSV row for {Symbol} on {Date}", request.Symbol, csvRow.Date);
                        errorCount++;
                    }

                    // Send periodic progress updates
                    if ((processedCount + errorCount) % 10 == 0 && !string.IsNullOrEmpty(connectionId))
                    {
                        // The check follows every row; skipped rows change neither counter, so the
                        // total it tests can repeat, including zero before the first saved row.
                        var progress = $"Processed {processedCount} records for {request.Symbol} ({errorCount} errors)";
                        await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", progress);
                    }
                }

                var completionMessage = $"Completed processing {request.Symbol}: {processedCount} records processed, {errorCount} errors";
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", completionMessage);
                }

                // The response carries only the saved and failed counts; skipped rows are not
                // reported.
                return Ok(new { processedCount, errorCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing CSV data for {Symbol}", request.Symbol);
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/Price/ProcessAllSecurities 
        [HttpPost("ProcessAllSecurities")]
        public async Task<ActionResult> ProcessAllSecurities([FromBody] ProcessAllSecuritiesRequest request)
        {
            try
            {
                // Read once up front so every message in this request goes to the same connection.
                var connectionId = Request.Headers["X-SignalR-ConnectionId"].FirstOrDefault();

                // Send initial progress update
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", "Starting bulk historical price processing...");
                }

                // Walks the same eligible-securities list that BulkProcessFromFolder uses.
                var securities = await _context.Database.SqlQueryRaw<SecurityForPriceDTO>("EXEC usp_SelectSecuritiesForPriceDownload").ToListAsync();

                var totalSecurities = securities.Count;
                var processedSecurities = 0;

                foreach (var security in securities)
                {
                    try
                    {
                        // Send progress update
                        var progressMessage = $"Processing {security.Symbol} ({processedSecurities + 1} of {totalSecurities})";
                        if (!string.IsNullOrEmpty(connectionId))
                        {
                            await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", progressMessage);
                        }

                        processedSecurities++;

                        // Waits one second per security, so the request takes at least as many
                        // seconds as the list has entries.
                        await Task.Delay(1000);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error processing security {Symbol}", security.Symbol);
                    }
                }

                var finalMessage = $"Completed bulk processing: {processedSecurities} of {totalSecurities} securities processed";
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", finalMessage);
                    // Sends the final text a second time under ProcessingComplete, giving the
                    // client a distinct end signal after the last UpdateProgress.
                    await _hubContext.Clients.Client(connectionId).SendAsync("ProcessingComplete", finalMessage);
                }

                return Ok(new { processedSecurities, totalSecurities });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in bulk processing");
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/Price/BulkProcessFromFolder
        [HttpPost("BulkProcessFromFolder")]
        public async Task<ActionResult> BulkProcessFromFolder([FromBody] BulkProcessFromFolderRequest request)
        {
            try
            {
                var connectionId = Request.Headers["X-SignalR-ConnectionId"].FirstOrDefault();

                // Checked before any path work, since Path.Combine with an empty segment would
                // resolve to the data folder itself.
                if (string.IsNullOrEmpty(request.FolderPath))
                {
                    return BadRequest("Folder path is required");
                }

                // The folder is taken inside the app's data folder (PORTMAIN_DATA_DIR, default LocalApplicationData/PortMain)
                var dataFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PORTMAIN_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PortMain"));
                // Normalizing resolves any .. segments; if request.FolderPath is rooted,
                // Path.Combine returns it unchanged, which the next check then catches.
                var folderPath = Path.GetFullPath(Path.Combine(dataFolder, request.FolderPath));
                var relativePath = Path.GetRelativePath(dataFolder, folderPath);
                // Rejects any target outside dataFolder. Example: with dataFolder /data/PortMain,
                // a request of ../other resolves to /data/other, its relative path is ../other and
                // it is refused, while prices/2024 passes. On Windows a target on another drive
                // makes GetRelativePath return a rooted path, caught by IsPathRooted.
                if (relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativePath))
                {
                    return BadRequest($"Folder must be inside the data folder: {dataFolder}");
                }

                if (!Directory.Exists(folderPath))
                {
                    // The message echoes the folder as the caller sent it, not the resolved path.
                    return BadRequest($"Folder not found: {request.FolderPath}");
                }

                // Get all securities
                var securities = await _context.Database.SqlQueryRaw<SecurityForPriceDTO>("EXEC usp_SelectSecuritiesForPriceDownload").ToListAsync();

                var totalSecurities = securities.Count;
                var processedSecurities = 0;
                var filesNotFound = 0;
                var totalPricesProcessed = 0;
                var totalErrors = 0;
                // Collects "Symbol - Description" for each security whose file is absent, returned
                // in the response so the caller can see which ones were skipped.
                var securitiesWithNoFile = new List<string>();

                // Send initial progress update
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", $"Starting bulk processing for {totalSecurities} securities from folder: {request.FolderPath}");
                }

                foreach (var security in securities)
                {
                    try
                    {
                        // Construct expected filename
                        var expectedFilename = $"{security.Symbol.ToLower()}.us.txt";
                        // Example: symbol AAPL is looked up as aapl.us.txt directly inside the
                        // chosen folder; subfolders are not searched.
                        var filePath = Path.Combine(folderPath, expectedFilename);

                        if (!System.IO.File.Exists(filePath))
                        {
                            // A missing file is counted apart from errors and does not advance
                            // processedSecurities, so the two counts together cover the whole list
                            // when nothing throws.
                            filesNotFound++;
                            securitiesWithNoFile.Add($"{security.Symbol} - {security.Description}");

                            if (!string.IsNullOrEmpty(connectionId))
                            {
                                await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress",
                                    $"File not found for {security.Symbol}. Processed: {processedSecurities}/{totalSecurities}, Missing: {filesNotFound}");
                            }
                            continue;
                        }

                        // Process the file
                        var result = await ProcessPriceFile(filePath, security.SecurityId, security.Symbol);
                        totalPricesProcessed += result.pricesProcessed;
                        totalErrors += result.errors;
                        processedSecurities++;

                        // Send progress update
                        if (!string.IsNullOrEmpty(connectionId))
                        {
                            await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress",
                                $"Processed {security.Symbol}: {result.pricesProcessed} prices. Total: {processedSecurities}/{totalSecurities}, Missing: {filesNotFound}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error processing file for security {Symbol}", security.Symbol);
                        // Only exceptions outside ProcessPriceFile land here, such as a failed
                        // progress send or a null symbol, and each adds one error for the whole
                        // security.
                        totalErrors++;
                    }
                }

                var finalMessage = $"Completed: {processedSecurities} securities processed, {totalPricesProcessed} prices saved, {filesNotFound} files not found, {totalErrors} errors";
                if (!string.IsNullOrEmpty(connectionId))
                {
                    await _hubContext.Clients.Client(connectionId).SendAsync("UpdateProgress", finalMessage);
                    await _hubContext.Clients.Client(connectionId).SendAsync("ProcessingComplete", finalMessage);
                }

                return Ok(new
                {
                    securitiesProcessed = processedSecurities,
                    totalSecurities = totalSecurities,
                    pricesProcessed = totalPricesProcessed,
                    filesNotFound = filesNotFound,
                    errors = totalErrors,
                    securitiesWithNoFile = securitiesWithNoFile
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in bulk processing from folder");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads one price file and upserts its month-end rows through the insert-or-update
        /// procedure, returning how many rows were saved and how many lines or reads failed;
        /// nothing is thrown to the caller.
        /// </summary>
        private async Task<(int pricesProcessed, int errors)> ProcessPriceFile(string filePath, int securityId, string symbol)
        {
            var pricesProcessed = 0;
            var errors = 0;

            try
            {
                // Loads the whole file at once; a read failure jumps to the outer catch and counts
                // as a single error with nothing saved.
                var lines = await System.IO.File.ReadAllLinesAsync(filePath);

                // Skip header line
                for (int i = 1; i < lines.Length; i++)
                {
                    // The loop starts at index 1 to skip the header, and i is the zero-based index
                    // logged when this line fails.
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    try
                    {
                        // Parse CSV line: <TICKER>,<PER>,<DATE>,<TIME>,<OPEN>,<HIGH>,<LOW>,<CLOSE>,<VOL>,<OPENINT>
                        var parts = line.Split(',');
                        // Lines with fewer than nine fields are skipped silently rather than
                        // counted as errors; the tenth field is never read.
                        if (parts.Length < 9) continue;

                        // Parse DATE (position 2)
                        var dateStr = parts[2].Trim();
                        // Dates must be exactly eight digits, like 20240328; anything else is
                        // skipped without counting an error.
                        if (!DateTime.TryParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                            continue;

                        // Filter for last trading day of month
                        var lastTradingDayOfMonth = GetLastTradingDayOfMonth(date.Year, date.Month);
                        // Only the month's last trading day survives this filter, so a daily file
                        // yields at most one row per month.
                        if (date.Date != lastTradingDayOfMonth.Date)
                            continue;

                        // Use actual last day of month for storage
                        var lastDayOfMonth = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));

                        // Parse other values
                        if (!decimal.TryParse(parts[7], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal close)) continue; // CLOSE
                        // Close is required and a bad value skips the line, but a failed parse
                        // here leaves 0, so open, high, low and volume are stored as 0 rather than
                        // NULL.
                        decimal.TryParse(parts[4], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal open); // OPEN
                        decimal.TryParse(parts[5], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal high); // HIGH  
                        decimal.TryParse(parts[6], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal low); // LOW
                        // This overload parses with the current culture, unlike the decimal fields
                        // above, which use the invariant culture.
                        long.TryParse(parts[8], out long volume); // VOL

                        // Create PriceDTO
                        var priceDto = new PriceDTO
                        {
                            SecurityId = securityId,
                            Symbol = symbol,
                            AsOfDate = lastDayOfMonth,
                            ClosePrice = close,
                            OpenPrice = open,
                            HighPrice = high,
                            LowPrice = low,
                            Volume = volume,
                            DataSource = "FileImport"
                        };

                        // Save to database using direct SqlParameter
                        var securityIdDbParam = new SqlParameter("@SecurityId", priceDto.SecurityId);
                        var symbolDbParam = new SqlParameter("@Symbol", priceDto.Symbol);
                        var asOfDateDbParam = new SqlParameter("@AsOfDate", priceDto.AsOfDate);
                        var closePriceDbParam = new SqlParameter("@ClosePrice", priceDto.ClosePrice);
                        var volumeDbParam = new SqlParameter("@Volume", priceDto.Volume ?? (object)DBNull.Value);
                        var openPriceDbParam = new SqlParameter("@OpenPrice", priceDto.OpenPrice ?? (object)DBNull.Value);
                        var highPriceDbParam = new SqlParameter("@HighPrice", priceDto.HighPrice ?? (object)DBNull.Value);
                        var lowPriceDbParam = new SqlParameter("@LowPrice", priceDto.LowPrice ?? (object)DBNull.Value);
                        var dataSourceDbParam = new SqlParameter("@DataSource", priceDto.DataSource ?? "FileImport");
                        var idDbParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };

                        // Calls the procedure directly rather than through PostPrice, so no
                        // re-read happens and the output id is left unread.
                        await _context.Database.ExecuteSqlRawAsync(
                            "EXEC usp_InsertUpdatePrice @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Id OUTPUT",
                            securityIdDbParam, symbolDbParam, asOfDateDbParam, closePriceDbParam, volumeDbParam, openPriceDbParam,
                            highPriceDbParam, lowPriceDbParam, dataSourceDbParam, idDbParam);

                        // Counted once the call returns; an exception goes to the per-line catch,
                        // which logs the index and continues with the next line.
                        pricesProcessed++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error processing line {LineNumber} in file {FilePath}", i, filePath);
                        errors++;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading file {FilePath}", filePath);
                errors++;
            }

            return (pricesProcessed, errors);
        }

    }
}
