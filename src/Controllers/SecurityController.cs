/*
 * Serves HTTP endpoints over the Securities table: plain create, read, update and delete through
 * the EF Core context, a raw stored-procedure query for securities without sector allocation, and
 * endpoints that fetch prices and names from Yahoo Finance and write them back through the stored
 * procedures uPrice, InsertSecurityPlaceholder and uSecurityInfo. The two bulk update endpoints
 * load every security first, call Yahoo per batch or per security, and push a processed/total
 * count to all SignalR clients of SecurityHub after each security. Most per-symbol failures in the
 * loops are logged and counted instead of ending the run, and the final message reports both
 * counts. Two private helpers wrap the Yahoo lookups and return null when a symbol yields no
 * usable entry.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using YahooFinanceApi;
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.SignalR;

namespace portBE.Controllers
{
    /// <summary>
    /// Routes resolve to api/Security; [ApiController] makes complex parameters bind from the body
    /// and rejects invalid models with 400 before an action runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class SecurityController : ControllerBase
    {
        /// <summary>
        /// Shared by every action; the raw SQL calls go through its Database facade, so they run
        /// outside its change tracking.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly IHttpClientFactory _clientFactory;
        /// <summary>
        /// Lets the controller push messages to clients connected to SecurityHub from outside the
        /// hub class itself.
        /// </summary>
        private readonly IHubContext<SecurityHub> _hubContext;
        private readonly ILogger<SecurityController> _logger;

        public SecurityController(ApplicationDbContext context, IHttpClientFactory clientFactory, 
            IConfiguration configuration, IHubContext<SecurityHub> hubContext, ILogger<SecurityController> logger)
        {
            _context = context;
            _clientFactory = clientFactory;
            _hubContext = hubContext;
            _logger = logger;
        }

        // GET: api/Security
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Security>>> GetSecurities()
        {
            // Returns the whole table with no paging or filtering.
            return await _context.Securities.ToListAsync();
        }

        // GET: api/Security/5
        [HttpGet("{id}")]
        public async Task<ActionResult<Security>> GetSecurity(int id)
        {
            // FindAsync looks up by primary key and returns an entity already tracked by this
            // context before querying the database.
            var security = await _context.Securities.FindAsync(id);

            if (security == null)
            {
                return NotFound();
            }

            // The entity converts implicitly to ActionResult<Security>, which gives a 200 response
            // with it as the body.
            return security;
        }

        // POST: api/Security
        [HttpPost]
        public async Task<ActionResult<Security>> CreateSecurity(Security security)
        {
            if (security == null)
            {
                return BadRequest("Security data is required");
            }

            Console.WriteLine(security);
            
            // After SaveChangesAsync, a database-generated key is written back into security.Id,
            // which the Location header built on the next line needs.
            _context.Securities.Add(security);
            await _context.SaveChangesAsync();

            // Answers 201 with a Location pointing at GetSecurity for the new id, and the saved
            // entity as body.
            return CreatedAtAction(nameof(GetSecurity), new { id = security.Id }, security);
        }

        // PUT: api/Security/5
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateSecurity(int id, Security security)
        {
            // The route id and the body id must agree; a mismatch is rejected before any database
            // access.
            if (id != security.Id)
            {
                return BadRequest();
            }

            // The tracked entity is loaded and the listed fields are copied onto it, so only those
            // columns change and any other stored values stay as they were.
            var existingSecurity = await _context.Securities.FindAsync(id);
            if (existingSecurity == null)
            {
                return NotFound();
            }

            // Update the properties
            existingSecurity.Description = security.Description;
            existingSecurity.Symbol = security.Symbol;
            existingSecurity.AssetTypeId = security.AssetTypeId;
            existingSecurity.Price = security.Price;
            existingSecurity.SpecialPrice = security.SpecialPrice;
            existingSecurity.AssetSubTypeId1 = security.AssetSubTypeId1;
            existingSecurity.AssetSubType1Percent = security.AssetSubType1Percent;
            existingSecurity.AssetSubTypeId2 = security.AssetSubTypeId2;
            existingSecurity.AssetSubType2Percent = security.AssetSubType2Percent;
            existingSecurity.AssetSubTypeId3 = security.AssetSubTypeId3;
            existingSecurity.AssetSubType3Percent = security.AssetSubType3Percent;
            existingSecurity.IsCashEquivalent = security.IsCashEquivalent;

            try
            {
                // A concurrency exception here means the row changed or vanished between load and
                // save; if it is gone the caller gets 404, otherwise the exception is rethrown.
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // SecurityExists runs a synchronous Any query against the table.
                if (!SecurityExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        // DELETE: api/Security/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteSecurity(int id)
        {
            var security = await _context.Securities.FindAsync(id);
            // A missing id gives 404; otherwise the row is removed and 204 returned.
            if (security == null)
            {
                return NotFound();
            }

            _context.Securities.Remove(security);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        // GET: api/Security/without-sector-allocation
        [HttpGet("without-sector-allocation")]
        public async Task<ActionResult<IEnumerable<SecurityBasicDto>>> GetSecuritiesWithoutSectorAllocation()
        {
            try
            {
                // SqlQueryRaw maps the procedure's result columns to SecurityBasicDto properties
                // by name, so the procedure's column names must match the DTO. Any failure is
                // logged and turned into a 500 with a fixed message.
                var securities = await _context.Database
                    .SqlQueryRaw<SecurityBasicDto>("EXEC [dbo].[usp_SelectSecuritiesWithoutSectorAllocation]")
                    .ToListAsync();

                return Ok(securities);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving securities without sector allocation");
                return StatusCode(500, "An error occurred while retrieving securities without sector allocation");
            }
        }

        // POST: api/Security/UpdatePrices
        [HttpPost("UpdatePrices")]
        public async Task<IActionResult> UpdateAllSecurityPrices()
        {
            // All securities are loaded into memory before any Yahoo call is made.
            var securities = await _context.Securities.ToListAsync();

            // Used as the denominator in every progress message.
            var totalSecurities = securities.Count;
            var processedCount = 0;
            var errorCount = 0;

            _logger.LogInformation($"Starting price update for {totalSecurities} securities");

            // Process securities in batches of 100
            for (int i = 0; i < securities.Count; i += 100)
            {
                var batch = securities.Skip(i).Take(100).ToList();
                var symbols = batch.Select(s => s.Symbol).ToArray();

                try
                {
                    // One Yahoo request per batch asks only for the regular market price; the
                    // result is keyed by symbol.
                    var securitiesData = await Yahoo.Symbols(symbols)
                        .Fields(Field.RegularMarketPrice)
                        .QueryAsync();

                    foreach (var security in batch)
                    {
                        try
                        {
                            // A symbol Yahoo did not return counts as an error and nothing is
                            // written for it.
                            if (securitiesData.ContainsKey(security.Symbol))
                            {
                                var yahooData = securitiesData[security.Symbol];
                                
                                // NaN means Yahoo gave no price; it is checked first because
                                // Convert.ToDecimal throws on NaN.
                                if (!double.IsNaN(yahooData.RegularMarketPrice))
                                {
                                    // Convert.ToDecimal also throws for values outside decimal's
                                    // range; the inner catch counts that as an error for this
                                    // security only.
                                    var price = Convert.ToDecimal(yahooData.RegularMarketPrice);
                                    
                                    // Execute uPrice stored procedure
                                    var symbolParam = new SqlParameter("@Symbol", System.Data.SqlDbType.NVarChar, 120) { Value = security.Symbol };
                                    var descriptionParam = new SqlParameter("@Description", System.Data.SqlDbType.NVarChar, 400) { Value = security.Description };
                                    var priceParam = new SqlParameter("@Price", System.Data.SqlDbType.Decimal) 
                                    { 
                                        Value = price, 
                                        Precision = 18, 
                                        Scale = 5 
                                    };

                                    // Each security costs its own database round trip; the
                                    // entities loaded at the start are not refreshed by it.
                                    await _context.Database.ExecuteSqlRawAsync(
                                        "EXEC uPrice @Symbol, @Description, @Price",
                                        symbolParam, descriptionParam, priceParam);

                                    _logger.LogInformation($"Successfully updated price for {security.Symbol}: {price}");
                                }
                                else
                                {
                                    _logger.LogWarning($"Invalid price data for {security.Symbol}");
                                    errorCount++;
                                }
                            }
                            else
                            {
                                _logger.LogWarning($"No data received for {security.Symbol}");
                                errorCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error processing price for {security.Symbol}");
                            errorCount++;
                        }

                        // Counted whether the security succeeded or failed, so the progress count
                        // moves once per security.
                        processedCount++;
                        
                        // Send progress update via SignalR
                        await _hubContext.Clients.All.SendAsync("SecurityPriceUpdateProgress", processedCount, totalSecurities);
                    }

                    // Wait 1 second between batches
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    // A failed batch fetch adds the batch's full size to both counters and sends
                    // no progress message for those securities.
                    _logger.LogError(ex, $"Error fetching batch of securities starting at index {i}");
                    errorCount += batch.Count;
                    processedCount += batch.Count;
                }
            }

            // Processed includes failures; if the first of three batches for 250 securities fails
            // to fetch, processed is 250 and errors are at least 100.
            var result = $"Security price update completed. Processed {processedCount} securities with {errorCount} errors.";
            _logger.LogInformation(result);

            // The response is 200 however many errors occurred; only the message carries the
            // counts.
            return Ok(new { message = result });
        }

        /// <summary>
        /// Used only by UpdateSecurity's concurrency handler to tell a deleted row from a real
        /// conflict.
        /// </summary>
        private bool SecurityExists(int id)
        {
            return _context.Securities.Any(e => e.Id == id);
        }

        // POST: api/Security/UpdateSinglePrice/{symbol}
        [HttpPost("UpdateSinglePrice/{symbol}")]
        public async Task<IActionResult> UpdateSingleSecurityPrice(string symbol)
        {
            try
            {
                _logger.LogInformation($"Starting price update for symbol: {symbol}");

                // Check if security exists in database
                var security = await _context.Securities.FirstOrDefaultAsync(s => s.Symbol == symbol);
                if (security == null)
                {
                    return NotFound($"Security with symbol {symbol} not found in the database");
                }

                // Get current price from Yahoo Finance
                var securitiesData = await Yahoo.Symbols(symbol)
                    .Fields(Field.RegularMarketPrice)
                    .QueryAsync();

                // Separate messages tell a symbol missing from the database from one Yahoo did not
                // return.
                if (!securitiesData.ContainsKey(symbol))
                {
                    return NotFound($"Symbol {symbol} not found in Yahoo Finance");
                }

                var yahooData = securitiesData[symbol];
                
                // A NaN price gives 400 and no database write.
                if (double.IsNaN(yahooData.RegularMarketPrice))
                {
                    return BadRequest($"Invalid price data for symbol {symbol}");
                }

                var price = Convert.ToDecimal(yahooData.RegularMarketPrice);
                
                // Execute uPrice stored procedure
                var symbolParam = new SqlParameter("@Symbol", System.Data.SqlDbType.NVarChar, 120) { Value = symbol };
                var descriptionParam = new SqlParameter("@Description", System.Data.SqlDbType.NVarChar, 400) { Value = security.Description };
                var priceParam = new SqlParameter("@Price", System.Data.SqlDbType.Decimal) 
                { 
                    Value = price, 
                    Precision = 18, 
                    Scale = 5 
                };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC uPrice @Symbol, @Description, @Price",
                    symbolParam, descriptionParam, priceParam);

                _logger.LogInformation($"Successfully updated price for {symbol}: {price}");

                // The message puts a literal dollar sign before the price, e.g. "Successfully
                // updated price for XYZ: $101.25".
                return Ok(new 
                { 
                    symbol = symbol, 
                    price = price, 
                    message = $"Successfully updated price for {symbol}: ${price}" 
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating price for symbol {symbol}");
                // The exception message is returned to the caller in the 500 body.
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // GET: api/Security/GetYahooInfo/{symbol}
        [HttpGet("GetYahooInfo/{symbol}")]
        public async Task<IActionResult> GetYahooInfo(string symbol)
        {
            try
            {
                _logger.LogInformation($"Fetching Yahoo Finance data for symbol: {symbol}");

                // Get security data from Yahoo Finance
                var securityData = await GetYahooSecurityData(symbol);

                if (securityData == null)
                {
                    return NotFound($"Symbol {symbol} not found in Yahoo Finance or no data available");
                }

                // Return the security data
                return Ok(new
                {
                    symbol = symbol.ToUpper(),
                    name = securityData.Name,
                    price = securityData.Price,
                    assetType = securityData.AssetType,
                    message = $"Successfully fetched info for {symbol}"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error fetching Yahoo Finance data for symbol {symbol}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // POST: api/Security/InsertSecurityPlaceholder
        [HttpPost("InsertSecurityPlaceholder")]
        public async Task<ActionResult<IEnumerable<int>>> InsertSecurityPlaceholder([FromBody] IEnumerable<string> symbols)
        {
            // A null or empty list is rejected before any Yahoo call.
            if (symbols == null || !symbols.Any())
            {
                return BadRequest("Symbols collection is required and cannot be empty");
            }

            // Holds ids in the order their symbols succeeded; failed symbols are skipped, so the
            // list can be shorter than the input and does not say which ones failed.
            var results = new List<int>();

            // Symbols are processed one after another with no delay between them.
            foreach (var symbol in symbols)
            {
                try
                {
                    // Get security data from Yahoo Finance
                    var securityData = await GetYahooSecurityPlaceholderData(symbol);

                    // The placeholder helper returns null both for unknown symbols and for any
                    // error during the lookup, since it catches every exception.
                    if (securityData == null)
                    {
                        _logger.LogWarning($"No Yahoo data found for symbol: {symbol}");
                        continue;
                    }

                    // Execute the stored procedure
                    var symbolParam = new SqlParameter("@Symbol", System.Data.SqlDbType.NVarChar, 60) { Value = symbol };
                    // These sizes, nvarchar(60) and nvarchar(100), differ from uPrice's; the
                    // description falls back to the symbol when Yahoo gives no long name.
                    var descriptionParam = new SqlParameter("@Description", System.Data.SqlDbType.NVarChar, 100) { Value = securityData.Name ?? symbol };
                    // The procedure fills this output parameter; it is read only after the command
                    // completes.
                    var idParam = new SqlParameter("@Id", System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output };

                    await _context.Database.ExecuteSqlRawAsync(
                        "EXEC InsertSecurityPlaceholder @Symbol, @Description, @Id OUTPUT",
                        symbolParam, descriptionParam, idParam);

                    // If the procedure leaves @Id as DBNull the cast throws, and the catch below
                    // skips that symbol.
                    results.Add((int)idParam.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error processing symbol: {symbol}");
                    // Continue with other symbols even if one fails
                }
            }

            // Every symbol failing gives 400 rather than an empty 200 list.
            if (!results.Any())
            {
                return BadRequest("No securities were successfully inserted");
            }

            return Ok(results);
        }

        // POST: api/Security/UpdateSecurityData
        [HttpPost("UpdateSecurityData")]
        public async Task<IActionResult> UpdateAllSecurityData()
        {
            var securities = await _context.Securities.ToListAsync();
            // The total leaves out securities without a symbol, matching the ones the loop skips.
            var totalSecurities = securities.Count(s => !string.IsNullOrEmpty(s.Symbol));
            var processedCount = 0;
            var errorCount = 0;

            _logger.LogInformation($"Starting security data update for {totalSecurities} securities");

            foreach (var security in securities)
            {
                try
                {
                    // The continue also skips the counter, progress message and delay below, so
                    // skipped rows never count as processed.
                    if (string.IsNullOrEmpty(security.Symbol))
                        continue;

                    _logger.LogInformation($"Processing security: {security.Symbol}");

                    // Get fresh data from Yahoo Finance
                    var securityData = await GetYahooSecurityData(security.Symbol);

                    // A null result counts as an error; exceptions the helper does not catch go to
                    // the catch below and are counted there.
                    if (securityData != null)
                    {
                        // Execute uSecurityInfo stored procedure
                        var parameters = new[]
                        {
                            new SqlParameter("@SecurityId", security.Id),
                            new SqlParameter("@LastUpdated", DateTime.UtcNow),
                            new SqlParameter("@AssetType", securityData.AssetType),
                            new SqlParameter("@Name", securityData.Name),
                            new SqlParameter("@Description", DBNull.Value),
                            new SqlParameter("@CIK", DBNull.Value),
                            new SqlParameter("@Exchange", DBNull.Value),
                            new SqlParameter("@Currency", DBNull.Value),
                            new SqlParameter("@Country", DBNull.Value),
                            new SqlParameter("@Industry", DBNull.Value),
                            new SqlParameter("@Address", DBNull.Value),
                            new SqlParameter("@OfficialSite", DBNull.Value),
                            new SqlParameter("@FiscalYearEnd", DBNull.Value),
                            new SqlParameter("@LatestQuarter", DBNull.Value),
                            new SqlParameter("@MarketCapitalization", DBNull.Value),
                            new SqlParameter("@EBITDA", DBNull.Value),
                            new SqlParameter("@PERatio", DBNull.Value),
                            new SqlParameter("@PEGRatio", DBNull.Value),
                            new SqlParameter("@BookValue", DBNull.Value),
                            new SqlParameter("@DividendPerShare", DBNull.Value),
                            new SqlParameter("@DividendYield", DBNull.Value),
                            new SqlParameter("@EPS", DBNull.Value),
                            new SqlParameter("@RevenuePerShareTTM", DBNull.Value),
                            new SqlParameter("@ProfitMargin", DBNull.Value),
                            new SqlParameter("@OperatingMarginTTM", DBNull.Value),
                            new SqlParameter("@ReturnOnAssetsTTM", DBNull.Value),
                            new SqlParameter("@ReturnOnEquityTTM", DBNull.Value),
                            new SqlParameter("@RevenueTTM", DBNull.Value),
                            new SqlParameter("@GrossProfitTTM", DBNull.Value),
                            new SqlParameter("@DilutedEPSTTM", DBNull.Value),
                            new SqlParameter("@QuarterlyEarningsGrowthYOY", DBNull.Value),
                            new SqlParameter("@QuarterlyRevenueGrowthYOY", DBNull.Value),
                            new SqlParameter("@AnalystTargetPrice", DBNull.Value),
                            new SqlParameter("@AnalystRatingStrongBuy", DBNull.Value),
                            new SqlParameter("@AnalystRatingBuy", DBNull.Value),
                            new SqlParameter("@AnalystRatingHold", DBNull.Value),
                            new SqlParameter("@AnalystRatingSell", DBNull.Value),
                            new SqlParameter("@AnalystRatingStrongSell", DBNull.Value),
                            new SqlParameter("@TrailingPE", DBNull.Value),
                            new SqlParameter("@ForwardPE", DBNull.Value),
                            new SqlParameter("@PriceToSalesRatioTTM", DBNull.Value),
                            new SqlParameter("@PriceToBookRatio", DBNull.Value),
                            new SqlParameter("@EVToRevenue", DBNull.Value),
                            new SqlParameter("@EVToEBITDA", DBNull.Value),
                            new SqlParameter("@Beta", DBNull.Value),
                            new SqlParameter("@WeekHigh52", DBNull.Value),
                            new SqlParameter("@WeekLow52", DBNull.Value),
                            new SqlParameter("@MovingAverage50Day", DBNull.Value),
                            new SqlParameter("@MovingAverage200Day", DBNull.Value),
                            new SqlParameter("@SharesOutstanding", DBNull.Value),
                            new SqlParameter("@DividendDate", DBNull.Value),
                            new SqlParameter("@ExDividendDate", DBNull.Value),
                            new SqlParameter("@Price", securityData.Price ?? (object)DBNull.Value)
                        };

                        // EXEC binds procedure parameters by position, so this list must follow
                        // uSecurityInfo's declared parameter order.
                        await _context.Database.ExecuteSqlRawAsync(
                            "EXEC uSecurityInfo @SecurityId, @LastUpdated, @AssetType, @Name, @Description, @CIK, @Exchange, @Currency, @Country, @Industry, @Address, @OfficialSite, @FiscalYearEnd, @LatestQuarter, @MarketCapitalization, @EBITDA, @PERatio, @PEGRatio, @BookValue, @DividendPerShare, @DividendYield, @EPS, @RevenuePerShareTTM, @ProfitMargin, @OperatingMarginTTM, @ReturnOnAssetsTTM, @ReturnOnEquityTTM, @RevenueTTM, @GrossProfitTTM, @DilutedEPSTTM, @QuarterlyEarningsGrowthYOY, @QuarterlyRevenueGrowthYOY, @AnalystTargetPrice, @AnalystRatingStrongBuy, @AnalystRatingBuy, @AnalystRatingHold, @AnalystRatingSell, @AnalystRatingStrongSell, @TrailingPE, @ForwardPE, @PriceToSalesRatioTTM, @PriceToBookRatio, @EVToRevenue, @EVToEBITDA, @Beta, @WeekHigh52, @WeekLow52, @MovingAverage50Day, @MovingAverage200Day, @SharesOutstanding, @DividendDate, @ExDividendDate, @Price",
                            parameters);

                        _logger.LogInformation($"Successfully updated data for {security.Symbol}");
                    }
                    else
                    {
                        _logger.LogWarning($"No data received for {security.Symbol}");
                        errorCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error updating security data for {security.Symbol}");
                    errorCount++;
                }

                // Counted for successes and failures alike, once per security that has a symbol.
                processedCount++;

                // Send progress update via SignalR
                await _hubContext.Clients.All.SendAsync("SecurityDataUpdateProgress", processedCount, totalSecurities);

                // Add a small delay to avoid overwhelming the Yahoo Finance API
                await Task.Delay(1000);
            }

            var result = $"Security data update completed. Processed {processedCount} securities with {errorCount} errors.";
            _logger.LogInformation(result);

            return Ok(new { message = result });
        }

        /// <summary>
        /// Asks Yahoo for price and long name. The result's indexer throws KeyNotFoundException
        /// when the symbol is absent, which is caught and turned into null; other exceptions reach
        /// the caller. AssetType is always set to "Stock".
        /// </summary>
        private async Task<SecurityData?> GetYahooSecurityData(string symbol)
        {
            try
            {
                var securitiesData = await Yahoo.Symbols(symbol)
                    .Fields(Field.RegularMarketPrice, Field.LongName)
                    .QueryAsync();

                var security = securitiesData[symbol];

                if (security == null)
                    return null;

                var securityData = new SecurityData
                {
                    AssetType = "Stock",
                    Name = security.LongName
                };

                // Parse price
                securityData.Price = double.IsNaN(security.RegularMarketPrice) ? null : Convert.ToDecimal(security.RegularMarketPrice);

                return securityData;
            }
            catch (KeyNotFoundException ex)
            {
                _logger.LogError(ex, $"Error fetching Yahoo Finance data for {symbol}");
                return null;
            }
        }

        /// <summary>
        /// Requests only the long name, and returns null on any exception, so callers cannot tell a
        /// failed request from an unknown symbol.
        /// </summary>
        private async Task<SecurityData?> GetYahooSecurityPlaceholderData(string symbol)
        {
            try
            {
                var securitiesData = await Yahoo.Symbols(symbol)
                    .Fields(Field.LongName)
                    .QueryAsync();

                var security = securitiesData[symbol];

                if (security == null)
                    return null;

                var securityData = new SecurityData
                {
                    AssetType = "Stock", // placeholder
                    Name = security.LongName
                };

                return securityData;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error fetching Yahoo Finance data for {symbol}");
                return null;
            }
        }
    }
} 
