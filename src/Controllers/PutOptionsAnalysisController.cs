/*
 * Exposes HTTP endpoints that read and write put option analysis records by running stored
 * procedures on the injected database context, plus a ticker lookup against the Securities set.
 * Reads map procedure rows to PutOptionsAnalysisDTO and fill extra fields with further queries per
 * row. The list and single-item reads look up SecurityName in Securities, and the by-date read
 * calls a latest-price procedure. Create inserts, reads the new key from an output parameter and
 * reuses the single-item read to build its response. Each action catches exceptions, logs them and
 * answers 500 with a fixed message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using System.Data;

namespace portBE.Controllers
{
    /// <summary>
    /// [controller] resolves to the class name without the Controller suffix, so each route here
    /// starts with api/PutOptionsAnalysis. ApiController makes a body that fails model validation
    /// get a 400 answer automatically.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PutOptionsAnalysisController : ControllerBase
    {
        /// <summary>
        /// Both are supplied by dependency injection. The context serves both the raw procedure
        /// calls and the LINQ queries.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PutOptionsAnalysisController> _logger;

        public PutOptionsAnalysisController(ApplicationDbContext context, ILogger<PutOptionsAnalysisController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/PutOptionsAnalysis
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PutOptionsAnalysisDTO>>> GetPutOptionsAnalyses()
        {
            try
            {
                // SqlQueryRaw maps each result column to a PutOptionsAnalysis property by name, so
                // the procedure's column names must match those properties.
                var analyses = await _context.Database
                    .SqlQueryRaw<PutOptionsAnalysis>("EXEC [dbo].[usp_SelectPutOptionsAnalysisAll]")
                    .ToListAsync();

                var dtos = new List<PutOptionsAnalysisDTO>();
                // Rows are handled one at a time, and each row with a SecurityId awaits its own
                // lookup, so n linked rows cost up to n extra lookups. FindAsync returns an
                // already tracked entity without querying.
                foreach (var p in analyses)
                {
                    var dto = PutOptionsAnalysisDTO.FromPutOptionsAnalysis(p);

                    // Get security name if available
                    if (p.SecurityId.HasValue)
                    {
                        var security = await _context.Securities.FindAsync(p.SecurityId.Value);
                        // A SecurityId with no matching security leaves SecurityName null rather
                        // than failing the request.
                        dto.SecurityName = security?.Description;
                    }

                    dtos.Add(dto);
                }

                return Ok(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving PUT options analyses");
                // Only the generic message reaches the caller; the exception detail goes to the
                // log.
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PutOptionsAnalysis/5
        [HttpGet("{id}")]
        public async Task<ActionResult<PutOptionsAnalysisDTO>> GetPutOptionsAnalysis(int id)
        {
            try
            {
                // Typed as Int so the value is sent as a SQL int parameter.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Value = id };

                // The result is materialised as a list because a stored procedure call can't have
                // further query operators composed over it. Only the first row is used, and an
                // empty result becomes 404.
                var result = await _context.Database
                    .SqlQueryRaw<PutOptionsAnalysis>("EXEC [dbo].[usp_SelectPutOptionsAnalysis] @Id", idParam)
                    .ToListAsync();
                
                var analysis = result.FirstOrDefault();

                if (analysis == null)
                {
                    return NotFound();
                }

                var dto = PutOptionsAnalysisDTO.FromPutOptionsAnalysis(analysis);

                if (analysis.SecurityId.HasValue)
                {
                    var security = await _context.Securities.FindAsync(analysis.SecurityId.Value);
                    dto.SecurityName = security?.Description;
                }

                return Ok(dto);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving PUT options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PutOptionsAnalysis/ByDate/2025-01-15
        [HttpGet("ByDate/{date}")]
        public async Task<ActionResult<IEnumerable<PutOptionsAnalysisDTO>>> GetPutOptionsAnalysesByDate(DateTime date)
        {
            try
            {
                // date.Date drops the time part, so a route value of 14:30 on some day is queried
                // as midnight of that day.
                var dateParam = new SqlParameter("@AnalysisDate", SqlDbType.DateTime) { Value = date.Date };

                // This procedure returns its own row type, which already carries SecurityName, so
                // no Securities lookup is made here, unlike the other reads.
                var results = await _context.Database
                    .SqlQueryRaw<PutOptionsAnalysisByDateResult>("EXEC [dbo].[usp_SelectPutOptionsAnalysisByDate] @AnalysisDate", dateParam)
                    .ToListAsync();

                var dtos = new List<PutOptionsAnalysisDTO>();
                foreach (var r in results)
                {
                    var dto = new PutOptionsAnalysisDTO
                    {
                        Id = r.Id,
                        AnalysisDate = r.AnalysisDate,
                        Ticker = r.Ticker,
                        SecurityId = r.SecurityId,
                        SecurityName = r.SecurityName,
                        TargetPrice = r.TargetPrice,
                        OptionCost = r.OptionCost,
                        Weeks = r.Weeks
                    };

                    // Get current price if available
                    if (dto.SecurityId.HasValue)
                    {
                        // The inner try keeps one failing price lookup from failing the whole
                        // list. It logs a warning, leaves CurrentPrice unset and moves on to the
                        // next row.
                        try
                        {
                            var securityIdParam = new SqlParameter("@SecurityId", SqlDbType.Int) { Value = dto.SecurityId.Value };
                            
                            var priceResult = await _context.Database
                                .SqlQueryRaw<LatestPriceResult>("EXEC [dbo].[usp_SelectLatestPriceBySecurityId] @SecurityId", securityIdParam)
                                .ToListAsync();

                            // If the procedure returns several rows, only the first is used; none
                            // leaves CurrentPrice at its default.
                            var latestPrice = priceResult.FirstOrDefault();

                            if (latestPrice != null)
                            {
                                dto.CurrentPrice = latestPrice.PriceValue;
                            }
                        }
                        catch (Exception priceEx)
                        {
                            _logger.LogWarning(priceEx, "Could not get current price for SecurityId {SecurityId}", dto.SecurityId);
                            // Continue without current price
                        }
                    }

                    dtos.Add(dto);
                }

                return Ok(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving PUT options analyses for date {Date}", date);
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/PutOptionsAnalysis
        [HttpPost]
        public async Task<ActionResult<PutOptionsAnalysisDTO>> CreatePutOptionsAnalysis(PutOptionsAnalysisDTO dto)
        {
            try
            {
                // Unlike the parameters in the reads, these are untyped, so SqlClient infers each
                // SQL type from the CLR value.
                var dateParam = new SqlParameter("@AnalysisDate", dto.AnalysisDate);
                var tickerParam = new SqlParameter("@Ticker", dto.Ticker);
                // A null SecurityId is sent as DBNull.Value, which SqlClient passes as SQL NULL.
                // The cast to object lets both sides of ?? share a type.
                var securityIdParam = new SqlParameter("@SecurityId", dto.SecurityId ?? (object)DBNull.Value);
                var targetPriceParam = new SqlParameter("@TargetPrice", dto.TargetPrice);
                var optionCostParam = new SqlParameter("@OptionCost", dto.OptionCost);
                var weeksParam = new SqlParameter("@Weeks", dto.Weeks);
                // The procedure writes the new key into this output parameter, and its Value is
                // only set after ExecuteSqlRawAsync completes.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertPutOptionsAnalysis @AnalysisDate, @Ticker, @SecurityId, @TargetPrice, @OptionCost, @Weeks, @Id OUTPUT",
                    dateParam, tickerParam, securityIdParam, targetPriceParam, optionCostParam, weeksParam, idParam);

                var newId = (int)idParam.Value;
                // Re-reading through the single-item action returns the stored row with
                // SecurityName filled in. The cast below expects an ObjectResult, but a 404 from
                // that read is a NotFoundResult, so the cast throws and the outer catch answers
                // 500. The 201 response carries a Location header built from the GET-by-id route
                // and newId.
                var result = await GetPutOptionsAnalysis(newId);
                return CreatedAtAction(nameof(GetPutOptionsAnalysis), new { id = newId }, ((ObjectResult)result.Result!).Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating PUT options analysis");
                return StatusCode(500, "Internal server error");
            }
        }

        // PUT: api/PutOptionsAnalysis/5
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdatePutOptionsAnalysis(int id, PutOptionsAnalysisDTO dto)
        {
            // A body Id that differs from the route id is rejected with 400 before any database
            // call.
            if (id != dto.Id)
            {
                return BadRequest();
            }

            try
            {
                var idParam = new SqlParameter("@Id", id);
                var dateParam = new SqlParameter("@AnalysisDate", dto.AnalysisDate);
                var tickerParam = new SqlParameter("@Ticker", dto.Ticker);
                var securityIdParam = new SqlParameter("@SecurityId", dto.SecurityId ?? (object)DBNull.Value);
                var targetPriceParam = new SqlParameter("@TargetPrice", dto.TargetPrice);
                var optionCostParam = new SqlParameter("@OptionCost", dto.OptionCost);
                var weeksParam = new SqlParameter("@Weeks", dto.Weeks);

                // The affected-row count ExecuteSqlRawAsync returns is not read, so 204 is sent
                // whenever the procedure runs without throwing, whether or not a row had that id.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePutOptionsAnalysis @Id, @AnalysisDate, @Ticker, @SecurityId, @TargetPrice, @OptionCost, @Weeks",
                    idParam, dateParam, tickerParam, securityIdParam, targetPriceParam, optionCostParam, weeksParam);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PUT options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // DELETE: api/PutOptionsAnalysis/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePutOptionsAnalysis(int id)
        {
            try
            {
                var idParam = new SqlParameter("@Id", id);
                // As with update, 204 comes back even when no row had this id, since the affected
                // count is ignored.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_DeletePutOptionsAnalysis @Id", idParam);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting PUT options analysis with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PutOptionsAnalysis/SecurityByTicker/{ticker}
        [HttpGet("SecurityByTicker/{ticker}")]
        public async Task<ActionResult<object>> GetSecurityByTicker(string ticker)
        {
            try
            {
                _logger.LogInformation($"Looking up security for ticker: {ticker}");
                
                // Query using C# LINQ for case-insensitive comparison
                var security = await _context.Securities
                    .Where(s => s.Symbol.ToUpper() == ticker.ToUpper())
                    .Select(s => new { Id = s.Id, Description = s.Description, Symbol = s.Symbol })
                    .FirstOrDefaultAsync();

                if (security == null)
                {
                    _logger.LogWarning($"Security with ticker {ticker} not found");
                    return NotFound($"Security with ticker {ticker} not found");
                }

                _logger.LogInformation($"Found security: {security.Id} - {security.Description}");
                return Ok(security);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving security by ticker {Ticker}", ticker);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
