/*
 * Serves a REST API over call options analysis records, running most reads and all writes as
 * stored procedures through EF Core raw SQL. It also queries the Securities and Prices sets with
 * LINQ to add extra fields. The single and all-record reads add a security description to each row
 * with a per-row key lookup. The date-based reads get the security name from the procedure result
 * and look up the latest close price for each row. Writes send the DTO fields as typed
 * SqlParameters, and the insert reads the new key back from an output parameter. Each action
 * catches any exception, logs it and returns a plain 500; the only explicit 400 is the PUT id
 * mismatch.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Models;
using portBE.Data;
using Microsoft.Data.SqlClient;
using System.Data;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// route below starts with api/CallOptionsAnalysis.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class CallOptionsAnalysisController : ControllerBase
    {
        /// <summary>
        /// One context serves two purposes: raw stored procedure calls through Database, and LINQ
        /// queries against the Securities and Prices sets.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<CallOptionsAnalysisController> _logger;

        public CallOptionsAnalysisController(ApplicationDbContext context, ILogger<CallOptionsAnalysisController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/CallOptionsAnalysis
        [HttpGet]
        public async Task<ActionResult<IEnumerable<CallOptionsAnalysisDTO>>> GetCallOptionsAnalyses()
        {
            try
            {
                // SqlQueryRaw maps each result column to the CallOptionsAnalysis property with the
                // same name, and ToListAsync loads every row before the loop runs.
                var analyses = await _context.Database.SqlQueryRaw<CallOptionsAnalysis>("EXEC [dbo].[usp_SelectCallOptionsAnalysisAll]")
                    .ToListAsync();

                var dtos = new List<CallOptionsAnalysisDTO>();
                // Each row that has a SecurityId costs one more awaited FindAsync. FindAsync
                // returns an entity the context already tracks without querying again, so rows
                // that repeat a SecurityId reuse the first load.
                foreach (var analysis in analyses)
                {
                    var dto = CallOptionsAnalysisDTO.FromCallOptionsAnalysis(analysis);
                    
                    // Get the security name if SecurityId exists
                    if (analysis.SecurityId.HasValue)
                    {
                        var security = await _context.Securities.FindAsync(analysis.SecurityId.Value);
                        // If no security has that key, FindAsync yields null and SecurityName
                        // stays null instead of throwing.
                        dto.SecurityName = security?.Description;
                    }
                    
                    dtos.Add(dto);
                }

                return Ok(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving CALL options analyses");
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/CallOptionsAnalysis/5
        [HttpGet("{id}")]
        public async Task<ActionResult<CallOptionsAnalysisDTO>> GetCallOptionsAnalysis(int id)
        {
            try
            {
                // The id goes in as a typed parameter instead of being written into the SQL text.
                // Its name must match the @Id placeholder in the EXEC string.
                var parameters = new[]
                {
                    new SqlParameter("@Id", SqlDbType.Int) { Value = id }
                };

                var analyses = await _context.Database.SqlQueryRaw<CallOptionsAnalysis>("EXEC [dbo].[usp_SelectCallOptionsAnalysis] @Id", parameters)
                    .ToListAsync();

                // The procedure may return zero rows or several, and only the first is kept. An
                // empty result becomes the 404 below.
                var analysis = analyses.FirstOrDefault();

                if (analysis == null)
                {
                    return NotFound();
                }

                // FromCallOptionsAnalysis fills the DTO from the entity, and SecurityName is then
                // filled by the lookup that follows.
                var dto = CallOptionsAnalysisDTO.FromCallOptionsAnalysis(analysis);
                
                // Get the security name if SecurityId exists
                if (analysis.SecurityId.HasValue)
                {
                    var security = await _context.Securities.FindAsync(analysis.SecurityId.Value);
                    dto.SecurityName = security?.Description;
                }

                return Ok(dto);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving CALL options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/CallOptionsAnalysis/ByDate/2026-02-13
        [HttpGet("ByDate/{date}")]
        public async Task<ActionResult<IEnumerable<CallOptionsAnalysisDTO>>> GetCallOptionsAnalysesByDate(DateTime date)
        {
            try
            {
                var parameters = new[]
                {
                    new SqlParameter("@AnalysisDate", SqlDbType.DateTime) { Value = date }
                };

                // These routes read into CallOptionsAnalysisByDateResult, which carries
                // SecurityName from the procedure, so they skip the Securities lookup the other
                // reads make.
                var analyses = await _context.Database.SqlQueryRaw<CallOptionsAnalysisByDateResult>("EXEC [dbo].[usp_SelectCallOptionsAnalysisByDate] @AnalysisDate", parameters)
                    .ToListAsync();

                var dtos = new List<CallOptionsAnalysisDTO>();
                foreach (var result in analyses)
                {
                    // Mapping is written out by hand here. CurrentPrice is not part of the
                    // procedure result, so the price lookup below fills it.
                    var dto = new CallOptionsAnalysisDTO
                    {
                        Id = result.Id,
                        AnalysisDate = result.AnalysisDate,
                        Ticker = result.Ticker,
                        SecurityId = result.SecurityId,
                        SecurityName = result.SecurityName,
                        TargetPrice = result.TargetPrice,
                        OptionCost = result.OptionCost,
                        CurrentCost = result.CurrentCost,
                        Weeks = result.Weeks
                    };
                    
                    // Get current price from latest Price entry if SecurityId exists
                    if (result.SecurityId.HasValue)
                    {
                        // Takes the newest price for the security, whatever the analysis date. For
                        // example, if two prices a day apart closed at 100 and 105, the later one
                        // gives 105. Rows that share the same AsOfDate have no set order between
                        // them.
                        var latestPrice = await _context.Prices
                            .Where(p => p.SecurityId == result.SecurityId.Value)
                            .OrderByDescending(p => p.AsOfDate)
                            .FirstOrDefaultAsync();
                        
                        // CurrentPrice stays null when the security has no price rows at all.
                        dto.CurrentPrice = latestPrice?.ClosePrice;
                    }
                    
                    dtos.Add(dto);
                }

                return Ok(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving CALL options analyses for date {Date}", date);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/CallOptionsAnalysis/ByDateAndTicker/2026-02-13/NVDA
        [HttpGet("ByDateAndTicker/{date}/{ticker}")]
        public async Task<ActionResult<IEnumerable<CallOptionsAnalysisDTO>>> GetCallOptionsAnalysesByDateAndTicker(DateTime date, string ticker)
        {
            try
            {
                // The ticker is upper-cased before it is sent, so a request for nvda matches the
                // same rows as one for NVDA. The parameter is declared as NVarChar with size 30.
                var parameters = new[]
                {
                    new SqlParameter("@AnalysisDate", SqlDbType.DateTime) { Value = date },
                    new SqlParameter("@Ticker", SqlDbType.NVarChar, 30) { Value = ticker.ToUpper() }
                };

                var analyses = await _context.Database.SqlQueryRaw<CallOptionsAnalysisByDateResult>("EXEC [dbo].[usp_SelectCallOptionsAnalysisByDateAndTicker] @AnalysisDate, @Ticker", parameters)
                    .ToListAsync();

                var dtos = new List<CallOptionsAnalysisDTO>();
                foreach (var result in analyses)
                {
                    var dto = new CallOptionsAnalysisDTO
                    {
                        Id = result.Id,
                        AnalysisDate = result.AnalysisDate,
                        Ticker = result.Ticker,
                        SecurityId = result.SecurityId,
                        SecurityName = result.SecurityName,
                        TargetPrice = result.TargetPrice,
                        OptionCost = result.OptionCost,
                        CurrentCost = result.CurrentCost,
                        Weeks = result.Weeks
                    };
                    
                    // Get current price from latest Price entry if SecurityId exists
                    if (result.SecurityId.HasValue)
                    {
                        // Same latest-price lookup as the date-only route: one query per row that
                        // has a SecurityId.
                        var latestPrice = await _context.Prices
                            .Where(p => p.SecurityId == result.SecurityId.Value)
                            .OrderByDescending(p => p.AsOfDate)
                            .FirstOrDefaultAsync();
                        
                        dto.CurrentPrice = latestPrice?.ClosePrice;
                    }
                    
                    dtos.Add(dto);
                }

                return Ok(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving CALL options analyses for date {Date} and ticker {Ticker}", date, ticker);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/CallOptionsAnalysis/SecurityByTicker/NVDA
        [HttpGet("SecurityByTicker/{ticker}")]
        public async Task<ActionResult<object>> GetSecurityByTicker(string ticker)
        {
            try
            {
                // Compares Symbol against the upper-cased route value. If several securities share
                // a symbol, FirstOrDefaultAsync returns just one of them.
                var security = await _context.Securities
                    .Where(s => s.Symbol == ticker.ToUpper())
                    .FirstOrDefaultAsync();

                if (security == null)
                {
                    // The 404 body repeats the ticker as the caller sent it, not the upper-cased
                    // form.
                    return NotFound($"Security with ticker '{ticker}' not found");
                }

                // Returns an anonymous object with only Id, Description and the symbol, which is
                // renamed to Ticker.
                return Ok(new { security.Id, security.Description, Ticker = security.Symbol });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving security by ticker {Ticker}", ticker);
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/CallOptionsAnalysis
        [HttpPost]
        public async Task<ActionResult<CallOptionsAnalysisDTO>> PostCallOptionsAnalysis(CallOptionsAnalysisDTO callOptionsAnalysisDto)
        {
            try
            {
                // The order of this array matters, because the output parameter is read back by
                // position further down. The ticker is sent as received, without the upper-casing
                // used by the lookup routes.
                var parameters = new[]
                {
                    new SqlParameter("@AnalysisDate", SqlDbType.DateTime) { Value = callOptionsAnalysisDto.AnalysisDate },
                    new SqlParameter("@Ticker", SqlDbType.NVarChar, 30) { Value = callOptionsAnalysisDto.Ticker },
                    new SqlParameter("@SecurityId", SqlDbType.Int) { Value = (object?)callOptionsAnalysisDto.SecurityId ?? DBNull.Value },
                    new SqlParameter("@CurrentCost", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.CurrentCost, Precision = 12, Scale = 4 },
                    new SqlParameter("@TargetPrice", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.TargetPrice, Precision = 12, Scale = 4 },
                    new SqlParameter("@OptionCost", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.OptionCost, Precision = 12, Scale = 4 },
                    new SqlParameter("@Weeks", SqlDbType.Int) { Value = callOptionsAnalysisDto.Weeks },
                    new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
                };

                // Passes OUTPUT for @Id so the procedure can return the key it generated through
                // that parameter.
                await _context.Database.ExecuteSqlRawAsync("EXEC [dbo].[usp_InsertCallOptionsAnalysis] @AnalysisDate, @Ticker, @SecurityId, @CurrentCost, @TargetPrice, @OptionCost, @Weeks, @Id OUTPUT", parameters);

                // Index 7 is the @Id output parameter. If the procedure leaves it NULL, the int
                // cast throws and the catch returns 500, even though the insert has already run.
                var newId = (int)parameters[7].Value;
                callOptionsAnalysisDto.Id = newId;

                // Replies 201 with a Location header built from the GetCallOptionsAnalysis route
                // and the new id. The body is the incoming DTO with only Id filled in, not a
                // re-read of the stored row.
                return CreatedAtAction(nameof(GetCallOptionsAnalysis), new { id = newId }, callOptionsAnalysisDto);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating CALL options analysis");
                return StatusCode(500, "Internal server error");
            }
        }

        // PUT: api/CallOptionsAnalysis/5
        [HttpPut("{id}")]
        public async Task<IActionResult> PutCallOptionsAnalysis(int id, CallOptionsAnalysisDTO callOptionsAnalysisDto)
        {
            // The route id and the body id must match. A mismatch returns 400 before the database
            // is touched.
            if (id != callOptionsAnalysisDto.Id)
            {
                return BadRequest();
            }

            try
            {
                var parameters = new[]
                {
                    new SqlParameter("@Id", SqlDbType.Int) { Value = callOptionsAnalysisDto.Id },
                    new SqlParameter("@AnalysisDate", SqlDbType.DateTime) { Value = callOptionsAnalysisDto.AnalysisDate },
                    new SqlParameter("@Ticker", SqlDbType.NVarChar, 30) { Value = callOptionsAnalysisDto.Ticker },
                    new SqlParameter("@SecurityId", SqlDbType.Int) { Value = (object?)callOptionsAnalysisDto.SecurityId ?? DBNull.Value },
                    new SqlParameter("@CurrentCost", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.CurrentCost, Precision = 12, Scale = 4 },
                    new SqlParameter("@TargetPrice", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.TargetPrice, Precision = 12, Scale = 4 },
                    new SqlParameter("@OptionCost", SqlDbType.Decimal) { Value = callOptionsAnalysisDto.OptionCost, Precision = 12, Scale = 4 },
                    new SqlParameter("@Weeks", SqlDbType.Int) { Value = callOptionsAnalysisDto.Weeks }
                };

                // The affected-row count from ExecuteSqlRawAsync is not checked, so a 204 comes
                // back whether or not a row with this id exists, unless the procedure raises an
                // error.
                await _context.Database.ExecuteSqlRawAsync("EXEC [dbo].[usp_UpdateCallOptionsAnalysis] @Id, @AnalysisDate, @Ticker, @SecurityId, @CurrentCost, @TargetPrice, @OptionCost, @Weeks", parameters);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating CALL options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // DELETE: api/CallOptionsAnalysis/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCallOptionsAnalysis(int id)
        {
            try
            {
                var parameters = new[]
                {
                    new SqlParameter("@Id", SqlDbType.Int) { Value = id }
                };

                // As with the update, the result count is ignored, so deleting an id that does not
                // exist still returns 204 unless the procedure raises an error.
                await _context.Database.ExecuteSqlRawAsync("EXEC [dbo].[usp_DeleteCallOptionsAnalysis] @Id", parameters);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting CALL options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
