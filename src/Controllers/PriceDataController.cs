/*
 * Exposes HTTP endpoints that read, create, update and delete price rows, with every database call
 * going through a stored procedure via EF Core's raw SQL APIs rather than tracked entities. Reads
 * map each procedure's result set onto PriceDataDTO or SecurityForPriceDTO by column name. Create
 * and update build one SqlParameter per request field, turning absent optional values into DBNull.
 * Both then re-read the affected row through GetPriceById, so their responses have the same shape
 * as a GET. Each action catches every exception, logs it and returns 500; only CreatePrice puts
 * the exception message in the body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using portBE.Models;
using portBE.Data;

namespace portBE.Controllers
{
    // Request model for CSV data processing
    public class ProcessCsvDataRequest
    {
        public int SecurityId { get; set; }
        public string? Symbol { get; set; }
        /// <summary>
        /// Starts as an empty list, so a body that omits CsvData binds to an empty list rather than
        /// null.
        /// </summary>
        public List<PriceCsvDTO> CsvData { get; set; } = new List<PriceCsvDTO>();
    }

    // Request model for processing all securities
    public class ProcessAllSecuritiesRequest
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// Defaults to true when the body leaves it out.
        /// </summary>
        public bool OverrideExisting { get; set; } = true;
    }

    // Request model for bulk processing from folder
    public class BulkProcessFromFolderRequest
    {
        public string FolderPath { get; set; } = null!;
    }

    /// <summary>
    /// The [controller] token resolves to "PriceData". [ApiController] normally rejects invalid
    /// bodies and unbindable route values with 400 before an action runs, so the explicit
    /// ModelState checks below are a second guard.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PriceDataController : ControllerBase
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PriceDataController> _logger;

        public PriceDataController(ApplicationDbContext context, ILogger<PriceDataController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/PriceData
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PriceDataDTO>>> GetAllPrices()
        {
            // Any failure, including a result-set column that doesn't match a DTO property, is
            // logged and turned into a generic 500.
            try
            {
                // SqlQueryRaw materialises unmapped DTOs by matching result column names to
                // property names; ToListAsync runs the procedure and buffers every row.
                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectAllPrice").ToListAsync();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving all prices");
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/5
        [HttpGet("{id}")]
        public async Task<ActionResult<PriceDataDTO>> GetPriceById(int id)
        {
            try
            {
                // The id travels as a typed parameter, never as text spliced into the EXEC string.
                var idParam = new SqlParameter("@Id", id);

                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectPrice @Id", idParam).ToListAsync();

                // Only the first row is used. An empty set gives 404, which CreatePrice and
                // UpdatePrice pass straight back to their callers.
                var price = result.FirstOrDefault();
                if (price == null)
                {
                    return NotFound();
                }

                return Ok(price);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/bysymbol/AAPL
        [HttpGet("bysymbol/{symbol}")]
        public async Task<ActionResult<IEnumerable<PriceDataDTO>>> GetPricesBySymbol(string symbol)
        {
            try
            {
                // The symbol is passed exactly as received; no case or whitespace normalisation
                // happens here.
                var symbolParam = new SqlParameter("@Symbol", symbol);

                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectPriceBySymbol @Symbol", symbolParam).ToListAsync();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving prices for symbol {Symbol}", symbol);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/bysecurity/5
        [HttpGet("bysecurity/{securityId}")]
        public async Task<ActionResult<IEnumerable<PriceDataDTO>>> GetPricesBySecurityId(
            int securityId,
            [FromQuery] string? startDate = null,
            [FromQuery] string? endDate = null)
        {
            try
            {
                var securityIdParam = new SqlParameter("@SecurityId", securityId);
                
                // Handle nullable dates properly for SQL Server
                var startDateParam = new SqlParameter("@StartDate", System.Data.SqlDbType.Date);
                // Both dates are optional query strings, parsed with the server's current culture.
                // A missing or unparseable value becomes SQL NULL instead of a 400, so
                // startDate=abc behaves like no start date. Typing the parameter as Date drops the
                // time, so 2024-01-15T10:30 is sent as 2024-01-15.
                if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStartDate))
                {
                    startDateParam.Value = parsedStartDate.Date;
                }
                else
                {
                    startDateParam.Value = DBNull.Value;
                }
                
                var endDateParam = new SqlParameter("@EndDate", System.Data.SqlDbType.Date);
                if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEndDate))
                {
                    endDateParam.Value = parsedEndDate.Date;
                }
                else
                {
                    endDateParam.Value = DBNull.Value;
                }
                
                // The casts are sound because Value is either DBNull or the DateTime set above.
                // The raw string and the parsed value are both logged, so a silently ignored date
                // shows up as "NULL".
                _logger.LogInformation(
                    $"PriceData Query - SecurityId: {securityId}, StartDate: {startDate} (parsed: {(startDateParam.Value == DBNull.Value ? "NULL" : ((DateTime)startDateParam.Value).ToString("yyyy-MM-dd"))}), EndDate: {endDate} (parsed: {(endDateParam.Value == DBNull.Value ? "NULL" : ((DateTime)endDateParam.Value).ToString("yyyy-MM-dd"))})");

                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectPriceBySecurityIdAndDateRange @SecurityId, @StartDate, @EndDate",
                    securityIdParam, startDateParam, endDateParam).ToListAsync();

                // Logs the row count so an empty range can be told apart from a failed call.
                _logger.LogInformation($"PriceData Query returned {result.Count} records");

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving prices for security {SecurityId}", securityId);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/bydate/2024-01-15
        [HttpGet("bydate/{asOfDate}")]
        public async Task<ActionResult<IEnumerable<PriceDataDTO>>> GetPricesByDate(DateTime asOfDate)
        {
            try
            {
                // The route value is bound to DateTime before the action runs. Unlike the
                // bysecurity query, the SQL type is inferred from the CLR value, so any time part
                // is kept.
                var asOfDateParam = new SqlParameter("@AsOfDate", asOfDate);

                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectPriceByDate @AsOfDate", asOfDateParam).ToListAsync();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving prices for date {AsOfDate}", asOfDate);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/daterange/2024-01-01/2024-01-31
        [HttpGet("daterange/{startDate}/{endDate}")]
        public async Task<ActionResult<IEnumerable<PriceDataDTO>>> GetPricesByDateRange(
            DateTime startDate,
            DateTime endDate)
        {
            try
            {
                // The order of the two dates is not checked here; a start after the end is passed
                // on unchanged.
                var startDateParam = new SqlParameter("@StartDate", startDate);
                var endDateParam = new SqlParameter("@EndDate", endDate);

                var result = await _context.Database.SqlQueryRaw<PriceDataDTO>(
                    "EXEC usp_SelectPriceByDateRange @StartDate, @EndDate",
                    startDateParam, endDateParam).ToListAsync();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving prices for date range {StartDate} to {EndDate}", startDate, endDate);
                return StatusCode(500, "Internal server error");
            }
        }

        // POST: api/PriceData
        [HttpPost]
        public async Task<ActionResult<PriceDataDTO>> CreatePrice([FromBody] CreatePriceRequest request)
        {
            if (!ModelState.IsValid)
            {
                // Flattens every binding and validation message into one log line before returning
                // the ModelState errors as the 400 body.
                _logger.LogError("Invalid model state: {Errors}", string.Join(", ", ModelState.Values.SelectMany(v => v.Errors.Select(e => e.ErrorMessage))));
                return BadRequest(ModelState);
            }

            try
            {
                _logger.LogInformation("Creating price: SecurityId={SecurityId}, Symbol={Symbol}, Date={Date}, ClosePrice={ClosePrice}", 
                    request.SecurityId, request.Symbol, request.AsOfDate, request.ClosePrice);

                var securityIdParam = new SqlParameter("@SecurityId", request.SecurityId);
                // A null symbol is sent as an empty string rather than NULL.
                var symbolParam = new SqlParameter("@Symbol", request.Symbol ?? "");
                var asOfDateParam = new SqlParameter("@AsOfDate", request.AsOfDate);
                var closePriceParam = new SqlParameter("@ClosePrice", request.ClosePrice);
                // Null optionals are sent as DBNull. In ADO.NET, a parameter whose Value is plain
                // null is left unsent rather than passed as NULL.
                var volumeParam = new SqlParameter("@Volume", request.Volume.HasValue ? (object)request.Volume.Value : DBNull.Value);
                var openPriceParam = new SqlParameter("@OpenPrice", request.OpenPrice.HasValue ? (object)request.OpenPrice.Value : DBNull.Value);
                var highPriceParam = new SqlParameter("@HighPrice", request.HighPrice.HasValue ? (object)request.HighPrice.Value : DBNull.Value);
                var lowPriceParam = new SqlParameter("@LowPrice", request.LowPrice.HasValue ? (object)request.LowPrice.Value : DBNull.Value);
                var dataSourceParam = new SqlParameter("@DataSource", request.DataSource ?? "Manual");
                // Only this parameter is marked Output; ExecuteSqlRawAsync writes the procedure's
                // value back into it after execution.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertUpdatePrice @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource, @Id OUTPUT",
                    securityIdParam, symbolParam, asOfDateParam, closePriceParam, volumeParam, openPriceParam, highPriceParam, lowPriceParam, dataSourceParam, idParam);

                // If the procedure leaves @Id NULL, the cast throws and the catch returns 500 even
                // though the EXEC itself succeeded.
                var newId = (int)idParam.Value;
                _logger.LogInformation("Price created successfully with Id={Id}", newId);
                // The response comes from the normal read path. It is 200 with the stored row
                // rather than 201, or 404 if the returned id can't be read back.
                return await GetPriceById(newId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating price: {Message}", ex.Message);
                // Unlike the other actions, the exception text is returned to the client.
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // PUT: api/PriceData/5
        [HttpPut("{id}")]
        public async Task<ActionResult<PriceDataDTO>> UpdatePrice(int id, [FromBody] UpdatePriceRequest request)
        {
            // The route id and the body id must agree. This check comes first, so a mismatch is
            // reported even when the body is otherwise valid.
            if (id != request.Id)
            {
                return BadRequest("ID mismatch");
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var idParam = new SqlParameter("@Id", request.Id);
                var securityIdParam = new SqlParameter("@SecurityId", request.SecurityId);
                var symbolParam = new SqlParameter("@Symbol", request.Symbol ?? "");
                var asOfDateParam = new SqlParameter("@AsOfDate", request.AsOfDate);
                var closePriceParam = new SqlParameter("@ClosePrice", request.ClosePrice);
                var volumeParam = new SqlParameter("@Volume", request.Volume.HasValue ? (object)request.Volume.Value : DBNull.Value);
                var openPriceParam = new SqlParameter("@OpenPrice", request.OpenPrice.HasValue ? (object)request.OpenPrice.Value : DBNull.Value);
                var highPriceParam = new SqlParameter("@HighPrice", request.HighPrice.HasValue ? (object)request.HighPrice.Value : DBNull.Value);
                var lowPriceParam = new SqlParameter("@LowPrice", request.LowPrice.HasValue ? (object)request.LowPrice.Value : DBNull.Value);
                // Parameters mirror CreatePrice, with the same NULL and "Manual" defaults. There
                // is no output parameter, because the row is identified by the route id.
                var dataSourceParam = new SqlParameter("@DataSource", request.DataSource ?? "Manual");

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePrice @Id, @SecurityId, @Symbol, @AsOfDate, @ClosePrice, @Volume, @OpenPrice, @HighPrice, @LowPrice, @DataSource",
                    idParam, securityIdParam, symbolParam, asOfDateParam, closePriceParam, volumeParam, openPriceParam, highPriceParam, lowPriceParam, dataSourceParam);

                // Re-reading by id means an id with no row ends as 404 from GetPriceById rather
                // than an error from the update.
                return await GetPriceById(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // DELETE: api/PriceData/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePrice(int id)
        {
            try
            {
                // ExecuteSqlInterpolatedAsync turns {id} into a DbParameter instead of
                // concatenating it. The affected-row count isn't inspected, so an id with no row
                // also yields 204.
                await _context.Database.ExecuteSqlInterpolatedAsync($"EXEC usp_DeletePrice @Id={id}");

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting price with id {Id}", id);
                return StatusCode(500, "Internal server error");
            }
        }

        // GET: api/PriceData/securities
        [HttpGet("securities")]
        public async Task<ActionResult<IEnumerable<SecurityForPriceDTO>>> GetSecurities()
        {
            try
            {
                // The securities list comes from its own procedure and is mapped onto
                // SecurityForPriceDTO, not PriceDataDTO.
                var result = await _context.Database.SqlQueryRaw<SecurityForPriceDTO>(
                    "EXEC usp_SelectSecuritiesForPriceDownload").ToListAsync();

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving securities");
                return StatusCode(500, "Internal server error");
            }
        }

    }
}
