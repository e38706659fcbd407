/*
 * Serves tax lot disposition records over HTTP by running stored procedures through the EF Core
 * context instead of LINQ queries. GetAll and GetById map the procedure result sets onto
 * TaxLotDisposition entities, and Create passes each field as a SqlParameter to an insert
 * procedure, then reads back one integer as the new Id. Each action logs its outcome and rethrows
 * any failure as a generic Exception that keeps the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using portBE.Data;
using portBE.Services;
using portBE.Models;
using YahooFinanceApi;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TaxLotDispositionController : BaseController<TaxLotDisposition>
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<BaseController<TaxLotDisposition>> _logger;

        /// <summary>
        /// The same context and logger go to the base controller and are also kept here, because
        /// these overrides use them directly.
        /// </summary>
        public TaxLotDispositionController(ApplicationDbContext context, ILogger<BaseController<TaxLotDisposition>> logger)
            : base(context, logger)
        {
            _context = context;
            _logger = logger;
        }

        [HttpGet]
        public override async Task<ActionResult<IEnumerable<TaxLotDisposition>>> GetAll()
        {
            try
            {
                // Call the stored procedure instead of direct EF Core query
                string spName = "usp_SelectTaxLotDispositionsAll";
                // The procedure name is a fixed literal and no arguments are added, so the
                // composed command carries no request data.
                string sqlQuery = $"EXEC {spName}";
                
                // EF Core cannot compose further operators onto a stored procedure call, so the
                // rows are fully materialized. They are tracked by the context here, unlike in
                // GetById, which uses AsNoTracking.
                var taxLotDispositions = await _context.Set<TaxLotDisposition>()
                    .FromSqlRaw(sqlQuery)
                    .ToListAsync();
                
                _logger.LogInformation($"Successfully retrieved {taxLotDispositions.Count} tax lot dispositions using stored procedure");
                return taxLotDispositions;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetAll: {Message}", ex.Message);
                // Callers see only this generic message; the original error stays available as the
                // inner exception and in the log entry above.
                throw new Exception("An error occurred while retrieving tax lot dispositions. Please try again later.", ex);
            }
        }

        [HttpGet("{id}")]
        public override async Task<ActionResult<TaxLotDisposition>> GetById(int id)
        {
            try
            {
                _logger.LogInformation($"Attempting to retrieve tax lot disposition with ID: {id}");
                string spName = "usp_SelectTaxLotDisposition";
                // The id travels as a SqlParameter bound to @Id rather than being spliced into the
                // command text.
                string sqlQuery = $"EXEC {spName} @Id=@Id";
                // The whole result is listed first and FirstOrDefault then runs in memory, because
                // a procedure call cannot be narrowed with a server-side TOP. If the procedure
                // returns several rows, only the first is used.
                var taxLotDisposition = (await _context.Set<TaxLotDisposition>()
                    .FromSqlRaw(sqlQuery, new SqlParameter("@Id", id))
                    .AsNoTracking()
                    .ToListAsync()).FirstOrDefault();
                // An empty result set becomes a 404 response rather than an exception.
                if (taxLotDisposition == null)
                {
                    _logger.LogWarning($"Tax lot disposition with ID: {id} not found.");
                    return NotFound();
                }
                _logger.LogInformation($"Successfully retrieved tax lot disposition with ID: {id} using stored procedure.");
                return taxLotDisposition;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving tax lot disposition with ID: {id}. Message: {ex.Message}");
                throw new Exception($"An error occurred while retrieving tax lot disposition with ID: {id}. Please try again later.", ex);
            }
        }

        [HttpPost]
        public override async Task<ActionResult<TaxLotDisposition>> Create(TaxLotDisposition taxLotDisposition)
        {
            // An invalid bound model returns 400 with the validation errors before any database
            // work starts.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The date is sent as text in a 24-hour format with whole seconds. Fractional seconds
            // and any offset are dropped, so 14:05:09.750 is sent as 14:05:09.
            try
            {
                // Convert the date to a format SQL Server can easily parse
                string sqlCompatibleDate = taxLotDisposition.DispositionDate.ToString("yyyy-MM-dd HH:mm:ss");
                
                // Use stored procedure with converted date
                string spName = "usp_InsertTaxLotDisposition";
                
                // Create parameters with explicit date string conversion
                var parameters = new[] {
                    new SqlParameter("@TaxLotId", taxLotDisposition.TaxLotId),
                    new SqlParameter("@SecurityTranId", taxLotDisposition.SecurityTranId),
                    new SqlParameter("@DispositionDate", sqlCompatibleDate), // Convert to string format
                    new SqlParameter("@DispositionType", taxLotDisposition.DispositionType),
                    new SqlParameter("@Quantity", taxLotDisposition.Quantity),
                    new SqlParameter("@Price", taxLotDisposition.Price),
                    new SqlParameter("@Proceeds", taxLotDisposition.Proceeds),
                    new SqlParameter("@GainLoss", taxLotDisposition.GainLoss),
                    new SqlParameter("@CostBasis", taxLotDisposition.CostBasis),
                    new SqlParameter("@HoldingPeriod", taxLotDisposition.HoldingPeriod),
                    new SqlParameter("@GainLossType", taxLotDisposition.GainLossType),
                    new SqlParameter("@Notes", taxLotDisposition.Notes ?? (object)DBNull.Value),
                };

                // The placeholders are passed to the procedure by position, so their order must
                // match the procedure's parameter list. The array order does not matter, because
                // each placeholder binds to its SqlParameter by name. Notes maps to DBNull.Value
                // because a SqlParameter whose value is null is not sent at all.
                string sqlQuery = $"EXEC {spName} @TaxLotId, @SecurityTranId, @DispositionDate, @DispositionType, @Quantity, @Price, @Proceeds, @GainLoss, @CostBasis, @HoldingPeriod, @GainLossType, @Notes";
                
                
                // The procedure is expected to return the new row's Id as a single integer result
                // row.
                var result = await _context.Database
                    .SqlQueryRaw<int>(sqlQuery, parameters)
                    .ToListAsync();

                if (result != null && result.Count > 0)
                {
                    // If the procedure returns 42, the entity's Id becomes 42 and the 201 response
                    // points its Location at GetById for id 42.
                    taxLotDisposition.Id = result[0];
                    _logger.LogInformation($"Successfully created tax lot disposition with ID: {taxLotDisposition.Id} using stored procedure");
                    return CreatedAtAction("GetById", new { id = taxLotDisposition.Id }, taxLotDisposition);
                }
                else
                {
                    _logger.LogError($"Stored procedure {spName} did not return an ID");
                    // This is caught by the catch block below and wrapped again, so the caller
                    // gets the generic creation message with this one inside it.
                    throw new Exception("Failed to create tax lot disposition. The operation did not return an ID.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error creating tax lot disposition. Message: {ex.Message}");
                throw new Exception("An error occurred while creating the tax lot disposition. Please try again later.", ex);
            }
        }
    }
}
