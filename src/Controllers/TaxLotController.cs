/*
 * Exposes tax lots over HTTP: create, read, update and delete calls run SQL Server stored
 * procedures, and reporting endpoints build LINQ queries over the tax lot, disposition and
 * position tables. Every action works through the database context and logger held by the base
 * controller. Reads fill the display-only account name and security symbol after loading, while
 * writes clear them and recompute Amount before saving. The create, read, update and delete
 * actions log a failure and rethrow a wrapped exception. The reporting actions instead answer 500
 * with the error message in a JSON body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using portBE.Data;
using portBE.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace portBE.Controllers
{
    /// <summary>
    /// Controller for tax lot operations
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class TaxLotController : BaseController<TaxLot>
    {
        /// <summary>
        /// Holds the same logger instance that the constructor also hands to the base controller.
        /// </summary>
        private readonly ILogger<BaseController<TaxLot>> _logger;

        public TaxLotController(ApplicationDbContext context, ILogger<BaseController<TaxLot>> logger) 
            : base(context, logger) 
        {
            // Keeps the injected logger for this class's own log calls; the context is used
            // through the base class's _context.
            _logger = logger;
        }
        
        /// <summary>
        /// Gets all tax lots in the system
        /// </summary>
        /// <remarks>
        /// Sample request:
        ///
        ///     GET /api/TaxLot
        ///
        /// </remarks>
        /// <returns>A list of tax lots</returns>
        /// <response code="200">Returns the list of tax lots</response>
        /// <response code="500">If there was an internal server error</response>
        [HttpGet]
        public override async Task<ActionResult<IEnumerable<TaxLot>>> GetAll()
        {
            // Any failure is logged and rethrown wrapped in a new Exception, with the original
            // kept as the inner exception.
            try
            {
                // Call the stored procedure
                var spName = "usp_SelectTaxLotsAll";
                // The procedure takes no parameters, so the command text is fixed; an EXEC call
                // cannot be composed into a larger query, so nothing is chained before
                // ToListAsync.
                var sqlQuery = $"EXEC {spName}";
                
                // The procedure's result columns must map onto the TaxLot entity for FromSqlRaw to
                // materialize the rows.
                var taxLots = await _context.Set<TaxLot>()
                    .FromSqlRaw(sqlQuery)
                    .ToListAsync();
                
                // Load related entities for each tax lot
                foreach (var taxLot in taxLots)
                {
                    // FindAsync returns an entity the context already tracks, or else queries by
                    // key, so each lot can cost up to two extra lookups.
                    var account = await _context.Accounts.FindAsync(taxLot.AccountId);
                    var security = await _context.Securities.FindAsync(taxLot.SecurityId);
                    
                    // A missing account or security leaves the display field null rather than
                    // failing the request.
                    taxLot.AccountName = account?.Description;
                    taxLot.SecuritySymbol = security?.Symbol;
                }
                
                // Count is the number of rows the procedure returned; an empty result still logs
                // and returns an empty list with 200.
                _logger.LogInformation($"Successfully retrieved {taxLots.Count} tax lots using stored procedure");
                return taxLots;
            }
            catch (Exception ex)
            {
                // Logs with a structured message template, then hides the detail behind a generic
                // message in the rethrown exception.
                _logger.LogError(ex, "Error in GetAll: {Message}", ex.Message);
                throw new Exception("An error occurred while retrieving tax lots. Please try again later.", ex);
            }
        }

        /// <summary>
        /// Gets a specific tax lot by ID
        /// </summary>
        /// <param name="id">The tax lot ID</param>
        /// <returns>The tax lot</returns>
        /// <response code="200">Returns the tax lot</response>
        /// <response code="404">If the tax lot was not found</response>
        /// <response code="500">If there was an internal server error</response>
        [HttpGet("{id}")]
        public override async Task<ActionResult<TaxLot>> GetById(int id)
        {
            // A not-found result returns 404 normally; only thrown errors reach the catch block.
            try
            {
                // Logs the attempt before the query so a failing lookup still leaves a record of
                // the requested id.
                _logger.LogInformation($"Attempting to retrieve tax lot with ID: {id}");
                
                // Call the stored procedure
                var spName = "usp_SelectTaxLot";
                // The named form binds the procedure's @Id parameter to the SqlParameter of the
                // same name passed below.
                var sqlQuery = $"EXEC {spName} @Id=@Id";
                
                // FirstOrDefault is applied in memory after ToListAsync because a stored procedure
                // call cannot be composed into a larger query. AsNoTracking keeps the returned lot
                // out of the change tracker. If the procedure returns several rows, only the first
                // is used.
                var result = (await _context.Set<TaxLot>()
                    .FromSqlRaw(sqlQuery, new SqlParameter("@Id", id))
                    .AsNoTracking()
                    .ToListAsync()).FirstOrDefault();
                
                // An empty result set becomes null through FirstOrDefault and is answered with
                // 404.
                if (result == null)
                {
                    _logger.LogWarning($"Tax lot with ID: {id} not found.");
                    return NotFound();
                }

                // Load related entities
                var account = await _context.Accounts.FindAsync(result.AccountId);
                // Each lookup queries by primary key unless the context already tracks that
                // entity.
                var security = await _context.Securities.FindAsync(result.SecurityId);
                
                // Null-conditional access leaves the display fields null when the related row is
                // missing.
                result.AccountName = account?.Description;
                result.SecuritySymbol = security?.Symbol;
                
                // Reaching this point means the lot exists and its display fields are filled,
                // possibly with nulls.
                _logger.LogInformation($"Successfully retrieved tax lot with ID: {id} using stored procedure.");
                // The implicit conversion to ActionResult<TaxLot> produces a 200 response with the
                // lot as the body.
                return result;
            }
            catch (Exception ex)
            {
                // The id is interpolated into the log text, so every failure message names the
                // requested lot.
                _logger.LogError(ex, $"Error retrieving tax lot with ID: {id}. Message: {ex.Message}");
                // Wraps the error so the caller sees a generic message, with the original kept as
                // the inner exception.
                throw new Exception($"An error occurred while retrieving tax lot with ID: {id}. Please try again later.", ex);
            }
        }

        /// <summary>
        /// Creates a new tax lot
        /// </summary>
        /// <param name="taxLot">The tax lot to create</param>
        /// <returns>The created tax lot</returns>
        /// <response code="201">Returns the created tax lot</response>
        /// <response code="400">If the model is invalid</response>
        /// <response code="500">If there was an internal server error</response>
        [HttpPost]
        public override async Task<ActionResult<TaxLot>> Create(TaxLot taxLot)
        {
            // With [ApiController] the framework usually answers an invalid model with 400 before
            // the action runs, so this is a second guard.
            if (!ModelState.IsValid)
            {
                // Returns the validation errors before any value is changed or the database is
                // touched.
                return BadRequest(ModelState);
            }

            // Clear display-only properties
            taxLot.AccountName = null;
            // Display-only values sent by the client are dropped so they are not echoed back in
            // the 201 body; the procedure never receives them.
            taxLot.SecuritySymbol = null;
            
            // Calculate amount
            taxLot.Amount = taxLot.Quantity * taxLot.Price;
            
            // Amount has already been derived on the server, e.g. Quantity 10 at Price 25.50 gives
            // 255.00, so any client-sent Amount is ignored.
            try
            {
                // Call the stored procedure
                var spName = "usp_InsertTaxLot";
                
                // Format the trade date with explicit time component
                var formattedTradeDate = taxLot.TradeDate.ToString("yyyy-MM-dd HH:mm:ss");
                
                // Prepare parameters
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", taxLot.AccountId),
                    new SqlParameter("@SecurityId", taxLot.SecurityId),
                    new SqlParameter("@TradeDate", formattedTradeDate),
                    new SqlParameter("@Quantity", taxLot.Quantity),
                    new SqlParameter("@Price", taxLot.Price),
                    new SqlParameter("@Amount", taxLot.Amount)
                };
                
                // The placeholders are passed to the procedure by position, so their order must
                // match the procedure's parameter list. Each placeholder is bound by name to the
                // SqlParameter above, and the trade date travels as yyyy-MM-dd HH:mm:ss text, so
                // fractional seconds are dropped.
                var sqlQuery = "EXEC " + spName + " @AccountId, @SecurityId, @TradeDate, @Quantity, @Price, @Amount";
                
                // Execute the stored procedure
                var result = await _context.Database.SqlQueryRaw<int>(sqlQuery, parameters).ToListAsync();
                
                // The procedure is expected to return the new key as a single integer row.
                // ToListAsync yields an empty list rather than null when nothing comes back.
                if (result != null && result.Count > 0)
                {
                    // The first returned value becomes the lot's Id, which the 201 response and
                    // its Location header then use.
                    taxLot.Id = result[0];
                    // Logs the new Id before the 201 response is built.
                    _logger.LogInformation($"Successfully created tax lot with ID: {taxLot.Id} using stored procedure");
                    // Produces 201 with a Location header built from the GetById route and the new
                    // id, and returns the lot with its derived Amount.
                    return CreatedAtAction(nameof(GetById), new { id = taxLot.Id }, taxLot);
                }
                else
                {
                    // An empty result is treated as a failed insert even though the procedure ran
                    // without error.
                    _logger.LogError("Stored procedure " + spName + " did not return an ID");
                    // This exception is thrown inside the try, so the catch below logs it again
                    // and wraps it in another Exception.
                    throw new Exception("Failed to create tax lot. The operation did not return an ID.");
                }
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including anything wrapped from the missing-ID case
                // above.
                _logger.LogError(ex, "Error creating tax lot. Message: " + ex.Message);
                // The caller sees only the generic message; the cause stays in the inner
                // exception.
                throw new Exception("An error occurred while creating the tax lot. Please try again later.", ex);
            }
        }

        /// <summary>
        /// Updates an existing tax lot
        /// </summary>
        /// <param name="id">The tax lot ID</param>
        /// <param name="taxLot">The updated tax lot</param>
        /// <returns>No content if successful</returns>
        /// <response code="204">If the update was successful</response>
        /// <response code="400">If the model is invalid or IDs don't match</response>
        /// <response code="404">If the tax lot was not found</response>
        /// <response code="500">If there was an internal server error</response>
        [HttpPut("{id}")]
        public override async Task<IActionResult> Update(int id, TaxLot taxLot)
        {
            // The route id must equal the body's Id, and this check runs before model validation,
            // so a mismatch returns 400 even when the body is otherwise invalid.
            if (id != taxLot.Id)
            {
                // Returns a plain-text 400 explaining the mismatch.
                return BadRequest("The ID in the URL does not match the ID in the request body.");
            }

            // Checked after the id comparison and before any field is changed.
            if (!ModelState.IsValid)
            {
                // Returns the validation errors before the database is touched.
                return BadRequest(ModelState);
            }

            // Clear display-only properties
            taxLot.AccountName = null;
            // Display fields are cleared and Amount recomputed exactly as in Create, so stored
            // Amount always equals Quantity times Price.
            taxLot.SecuritySymbol = null;
            
            // Calculate amount
            taxLot.Amount = taxLot.Quantity * taxLot.Price;
            
            // The existence check and the update run as two separate commands.
            try
            {
                // First check if the record exists
                var checkSpName = "usp_CheckTaxLotExists";
                // The procedure is expected to return an integer where any value above zero means
                // the lot exists.
                var checkSqlQuery = "EXEC " + checkSpName + " @Id";
                // An empty result makes FirstOrDefault return 0, which counts as not found, as
                // does any zero or negative value.
                var exists = (await _context.Database.SqlQueryRaw<int>(
                    checkSqlQuery, 
                    new SqlParameter("@Id", id)
                ).ToListAsync()).FirstOrDefault() > 0;
                
                // A missing lot returns 404 before the update procedure is called.
                if (!exists)
                {
                    // Logged as a warning because a missing lot is a client outcome, not a server
                    // error.
                    _logger.LogWarning($"Tax lot with ID: {id} not found for update.");
                    // 404 is returned without calling the update procedure.
                    return NotFound();
                }
                
                // Call the update stored procedure
                var spName = "usp_InsertUpdateTaxLot";
                
                // Format the trade date with explicit time component
                var formattedTradeDate = taxLot.TradeDate.ToString("yyyy-MM-dd HH:mm:ss");
                
                // Prepare parameters
                var parameters = new[]
                {
                    new SqlParameter("@Id", taxLot.Id),
                    new SqlParameter("@AccountId", taxLot.AccountId),
                    new SqlParameter("@SecurityId", taxLot.SecurityId),
                    new SqlParameter("@TradeDate", formattedTradeDate),
                    new SqlParameter("@Quantity", taxLot.Quantity),
                    new SqlParameter("@Price", taxLot.Price),
                    new SqlParameter("@Amount", taxLot.Amount)
                };
                
                // Parameters are passed by position with @Id first, so this order must match the
                // procedure's parameter list.
                var sqlQuery = "EXEC " + spName + " @Id, @AccountId, @SecurityId, @TradeDate, @Quantity, @Price, @Amount";
                
                // Execute the stored procedure
                await _context.Database.ExecuteSqlRawAsync(sqlQuery, parameters);
                
                // The affected-row count from ExecuteSqlRawAsync is not checked; success is logged
                // once the call completes without throwing.
                _logger.LogInformation($"Successfully updated tax lot with ID: {id} using stored procedure");
                // Returns 204 with no body; the client does not receive the recomputed Amount.
                return NoContent();
            }
            catch (Exception ex)
            {
                // Logs the failure with the id before wrapping it.
                _logger.LogError(ex, $"Error updating tax lot with ID: {id}. Message: {ex.Message}");
                // Wraps the error in a generic message that names the id, keeping the original as
                // the inner exception.
                throw new Exception($"An error occurred while updating tax lot with ID: {id}. Please try again later.", ex);
            }
        }

        /// <summary>
        /// Deletes a tax lot
        /// </summary>
        /// <param name="id">The tax lot ID to delete</param>
        /// <returns>No content if successful</returns>
        /// <response code="204">If the deletion was successful</response>
        /// <response code="404">If the tax lot was not found</response>
        /// <response code="500">If there was an internal server error</response>
        [HttpDelete("{id}")]
        public override async Task<IActionResult> Delete(int id)
        {
            // Uses the same two-step pattern as Update: an existence check, then a separate delete
            // command.
            try
            {
                // First check if the record exists
                var checkSpName = "usp_CheckTaxLotExists";
                // The same existence procedure as Update, where any value above zero means found.
                var checkSqlQuery = "EXEC " + checkSpName + " @Id";
                // An empty result or a non-positive value counts as not found.
                var exists = (await _context.Database.SqlQueryRaw<int>(
                    checkSqlQuery, 
                    new SqlParameter("@Id", id)
                ).ToListAsync()).FirstOrDefault() > 0;
                
                // A missing lot returns 404 before the delete procedure runs.
                if (!exists)
                {
                    // Logged as a warning because a missing lot is a client outcome, not a server
                    // error.
                    _logger.LogWarning($"Tax lot with ID: {id} not found for deletion.");
                    // 404 is returned without calling the delete procedure.
                    return NotFound();
                }
                
                // Call the delete stored procedure
                var spName = "usp_DeleteTaxLot";
                // The procedure takes only the lot id.
                var sqlQuery = "EXEC " + spName + " @Id";
                
                // The affected-row count is not inspected; completion without an exception counts
                // as success.
                await _context.Database.ExecuteSqlRawAsync(sqlQuery, new SqlParameter("@Id", id));
                
                // Logs success once the delete command completes.
                _logger.LogInformation($"Successfully deleted tax lot with ID: {id} using stored procedure");
                // Returns 204 with no body.
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting tax lot with ID: {id}. Message: {ex.Message}");
                throw new Exception($"An error occurred while deleting tax lot with ID: {id}. Please try again later.", ex);
            }
        }

        #region Accounting-Focused Endpoints

        /// <summary>
        /// Gets tax lots for a specific account and security, newest trade date first
        /// </summary>
        /// <param name="accountId">The account ID</param>
        /// <param name="securityId">The security ID</param>
        /// <returns>Tax lots ordered by trade date, newest first</returns>
        [HttpGet("by-account-security")]
        public async Task<IActionResult> GetTaxLotsByAccountSecurity(int accountId, int securityId)
        {
            // Unlike the actions above, the reporting actions return 500 with the exception
            // message in the body instead of rethrowing.
            try
            {
                // Both ids are required filters; lots sharing a trade date are ordered by Status
                // text ascending. The navigation properties in the projection become joins, and
                // the anonymous shape keeps Account and Security objects out of the JSON.
                var taxLots = await _context.TaxLots
                    .Where(tl => tl.AccountId == accountId && 
                                tl.SecurityId == securityId)
                    .Include(tl => tl.Account)
                    .Include(tl => tl.Security)
                    .OrderByDescending(tl => tl.TradeDate)
                    .ThenBy(tl => tl.Status)
                    .Select(tl => new
                    {
                        tl.Id,
                        tl.AccountId,
                        AccountDescription = tl.Account.Description,
                        tl.SecurityId,
                        SecuritySymbol = tl.Security.Symbol,
                        SecurityDescription = tl.Security.Description,
                        tl.SecurityTranId,
                        tl.TradeDate,
                        tl.Quantity,
                        tl.RemainingQuantity,
                        tl.Price,
                        tl.Amount,
                        tl.AdjustedCostBasis,
                        tl.Status,
                        tl.AcquisitionMethod,
                        tl.WashSaleAdjustment,
                        tl.CreatedAt,
                        tl.UpdatedAt
                    })
                    .ToListAsync();

                // A pair with no lots returns 200 with an empty array.
                return Ok(taxLots);
            }
            catch (Exception ex)
            {
                // The log records both ids so a failing combination can be traced.
                _logger.LogError(ex, $"Error getting tax lots for AccountId: {accountId}, SecurityId: {securityId}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving tax lots", message = ex.Message });
            }
        }

        /// <summary>
        /// Gets tax lot summary by status for an account/security
        /// </summary>
        /// <param name="accountId">The account ID (optional)</param>
        /// <param name="securityId">The security ID (optional)</param>
        /// <returns>Tax lot summary by status</returns>
        [HttpGet("summary-by-status")]
        public async Task<IActionResult> GetTaxLotSummaryByStatus(int? accountId = null, int? securityId = null)
        {
            // Each id filter applies only when supplied, so calling with neither summarizes every
            // lot in the table.
            try
            {
                // AsQueryable lets the optional filters below be added one at a time before the
                // query runs.
                var query = _context.TaxLots.AsQueryable();

                // Filters on account only when an account id was supplied.
                if (accountId.HasValue)
                    query = query.Where(tl => tl.AccountId == accountId.Value);
                // Filters on security only when a security id was supplied.
                if (securityId.HasValue)
                    query = query.Where(tl => tl.SecurityId == securityId.Value);

                // One row per status, account and security combination. Account and security text
                // come from the first lot in each group. TotalAdjustedCostBasis uses Amount where
                // AdjustedCostBasis is null, e.g. lots with Amount 100 and no adjustment plus
                // Amount 200 adjusted to 180 give 280.
                var summary = await query
                    .Include(tl => tl.Account)
                    .Include(tl => tl.Security)
                    .GroupBy(tl => new { tl.Status, tl.AccountId, tl.SecurityId })
                    .Select(g => new
                    {
                        Status = g.Key.Status,
                        AccountId = g.Key.AccountId,
                        SecurityId = g.Key.SecurityId,
                        AccountDescription = g.First().Account.Description,
                        SecuritySymbol = g.First().Security.Symbol,
                        TotalQuantity = g.Sum(tl => tl.Quantity),
                        TotalRemainingQuantity = g.Sum(tl => tl.RemainingQuantity),
                        TotalCostBasis = g.Sum(tl => tl.Amount),
                        TotalAdjustedCostBasis = g.Sum(tl => tl.AdjustedCostBasis ?? tl.Amount),
                        Count = g.Count()
                    })
                    .OrderBy(s => s.AccountDescription)
                    .ThenBy(s => s.SecuritySymbol)
                    .ThenBy(s => s.Status)
                    .ToListAsync();

                // An empty filter result returns 200 with an empty array.
                return Ok(summary);
            }
            catch (Exception ex)
            {
                // The log includes the exception message; the same message goes back in the
                // response body.
                _logger.LogError(ex, $"Error getting tax lot summary: {ex.Message}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving tax lot summary", message = ex.Message });
            }
        }

        /// <summary>
        /// Gets unrealized gain/loss calculations for tax lots
        /// </summary>
        /// <param name="accountId">The account ID (optional)</param>
        /// <param name="securityId">The security ID (optional)</param>
        /// <returns>Unrealized gain/loss data</returns>
        [HttpGet("unrealized-gainloss")]
        public async Task<IActionResult> GetUnrealizedGainLoss(int? accountId = null, int? securityId = null)
        {
            try
            {
                // Only Open, Partial and Placeholder lots with shares left are valued. Status must
                // match these strings exactly.
                var query = _context.TaxLots
                    .Include(tl => tl.Account)
                    .Include(tl => tl.Security)
                    .Where(tl => tl.Status == "Open" || tl.Status == "Partial" || tl.Status == "Placeholder")
                    .Where(tl => tl.RemainingQuantity > 0);

                // The optional account filter is added after the status filters.
                if (accountId.HasValue)
                    query = query.Where(tl => tl.AccountId == accountId.Value);
                // The optional security filter is added after the status filters.
                if (securityId.HasValue)
                    query = query.Where(tl => tl.SecurityId == securityId.Value);

                // Project open tax lots with current market values
                var taxLotsWithPositions = await query
                    .Select(tl => new
                    {
                        Id = tl.Id,
                        AccountId = tl.AccountId,
                        AccountDescription = tl.Account.Description,
                        SecurityId = tl.SecurityId,
                        SecuritySymbol = tl.Security.Symbol,
                        SecurityDescription = tl.Security.Description,
                        TradeDate = tl.TradeDate,
                        RemainingQuantity = tl.RemainingQuantity,
                        CostBasisPerShare = tl.Price,
                        CurrentPricePerShare = tl.Security.Price,
                        TotalCostBasis = tl.RemainingQuantity * tl.Price,
                        CurrentMarketValue = tl.RemainingQuantity * tl.Security.Price,
                        UnrealizedGainLoss = (tl.RemainingQuantity * tl.Security.Price) - (tl.RemainingQuantity * tl.Price),
                        // Calculate days held
                        HoldingPeriodDays = EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now),
                        // Determine if long-term (>365 days)
                        IsLongTerm = EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) > 365,
                        tl.Status,
                        tl.AcquisitionMethod
                    })
                    .OrderBy(u => u.AccountDescription)
                    .ThenBy(u => u.SecuritySymbol)
                    .ThenByDescending(u => u.TradeDate)  // Most recent first
                    .ToListAsync();

                // Rows come back grouped by account, then symbol, with newer lots first within
                // each.
                return Ok(taxLotsWithPositions);
            }
            catch (Exception ex)
            {
                // The log includes the exception message; the same message goes back in the
                // response body.
                _logger.LogError(ex, $"Error getting unrealized gain/loss: {ex.Message}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving unrealized gain/loss", message = ex.Message });
            }
        }

        /// <summary>
        /// Gets realized gain/loss calculations for tax lot dispositions
        /// </summary>
        /// <param name="startDate">Start date for reporting period (optional)</param>
        /// <param name="endDate">End date for reporting period (optional)</param>
        /// <param name="accountId">The account ID (optional)</param>
        /// <param name="securityId">The security ID (optional)</param>
        /// <returns>Realized gain/loss data</returns>
        [HttpGet("realized-gainloss")]
        public async Task<ActionResult> GetRealizedGainLoss(
            DateTime? startDate = null, 
            DateTime? endDate = null, 
            int? accountId = null, 
            int? securityId = null)
        {
            // Reads dispositions, not lots, so each row is one sale against one lot.
            try
            {
                // Dispositions whose lot is missing are excluded before the optional filters are
                // added.
                var query = _context.TaxLotDispositions
                    .Include(d => d.TaxLot)
                        .ThenInclude(tl => tl.Account)
                    .Include(d => d.TaxLot)
                        .ThenInclude(tl => tl.Security)
                    .Where(d => d.TaxLot != null);

                // Both date bounds are inclusive, and each applies only when supplied.
                if (startDate.HasValue)
                    query = query.Where(d => d.DispositionDate >= startDate.Value);
                // A bound given with no time part means midnight, so later times on that day fall
                // outside it.
                if (endDate.HasValue)
                    query = query.Where(d => d.DispositionDate <= endDate.Value);
                // The account and security filters go through the disposition's lot.
                if (accountId.HasValue)
                    query = query.Where(d => d.TaxLot.AccountId == accountId.Value);
                // The security filter is likewise applied through the disposition's lot.
                if (securityId.HasValue)
                    query = query.Where(d => d.TaxLot.SecurityId == securityId.Value);

                // Cost basis, proceeds, gain and holding period are read as stored on the
                // disposition, not recomputed. IsLongTerm is true only when GainLossType is
                // exactly "Long-Term". Rows are ordered by disposition date ascending.
                var dispositionsWithCalculations = await query
                    .Select(d => new
                    {
                        DispositionId = d.Id,
                        DispositionDate = d.DispositionDate,
                        AccountId = d.TaxLot.AccountId,
                        AccountDescription = d.TaxLot.Account.Description,
                        SecurityId = d.TaxLot.SecurityId,
                        SecuritySymbol = d.TaxLot.Security.Symbol,
                        SecurityDescription = d.TaxLot.Security.Description,
                        TradeDate = d.TaxLot.TradeDate,
                        QuantityDisposed = d.Quantity,
                        CostBasisPerShare = d.TaxLot.Price,
                        SalePrice = d.Price,
                        TotalCostBasis = d.CostBasis,
                        TotalSaleProceeds = d.Proceeds,
                        RealizedGainLoss = d.GainLoss,
                        HoldingPeriodDays = d.HoldingPeriod,
                        IsLongTerm = d.GainLossType == "Long-Term",
                        AcquisitionMethod = d.TaxLot.AcquisitionMethod,
                        GainLossType = d.GainLossType
                    })
                    .OrderBy(r => r.DispositionDate)
                    .ThenBy(r => r.AccountDescription)
                    .ThenBy(r => r.SecuritySymbol)
                    .ToListAsync();

                // A period with no dispositions returns 200 with an empty array.
                return Ok(dispositionsWithCalculations);
            }
            catch (Exception ex)
            {
                // The log includes the exception message; the same message goes back in the
                // response body.
                _logger.LogError(ex, $"Error getting realized gain/loss: {ex.Message}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving realized gain/loss", message = ex.Message });
            }
        }

        /// <summary>
        /// Gets tax lot aging report for identifying old positions
        /// </summary>
        /// <param name="accountId">The account ID (optional)</param>
        /// <param name="securityId">The security ID (optional)</param>
        /// <returns>Tax lot aging data</returns>
        [HttpGet("aging-report")]
        public async Task<ActionResult> GetTaxLotAgingReport(int? accountId = null, int? securityId = null)
        {
            // Unlike the unrealized report, this one leaves out Placeholder lots and does not
            // require remaining shares above zero.
            try
            {
                // Status must be exactly "Open" or "Partial" for a lot to appear.
                var query = _context.TaxLots
                    .Include(tl => tl.Account)
                    .Include(tl => tl.Security)
                    .Where(tl => tl.Status == "Open" || tl.Status == "Partial");

                // The optional account filter is added after the status filter.
                if (accountId.HasValue)
                    query = query.Where(tl => tl.AccountId == accountId.Value);
                // The optional security filter is added after the status filter.
                if (securityId.HasValue)
                    query = query.Where(tl => tl.SecurityId == securityId.Value);

                // Buckets are tested in order with inclusive upper limits: 30 days gives "0-30
                // days", 31 and 90 give "31-90 days", 365 gives "91-365 days", 366 and 730 give
                // "1-2 years", and 731 gives "Over 2 years". Day counts use SQL Server
                // day-boundary differences against the server's current time.
                var agingReport = await query
                    .Select(tl => new
                    {
                        TaxLotId = tl.Id,
                        AccountId = tl.AccountId,
                        AccountDescription = tl.Account.Description,
                        SecurityId = tl.SecurityId,
                        SecuritySymbol = tl.Security.Symbol,
                        SecurityDescription = tl.Security.Description,
                        TradeDate = tl.TradeDate,
                        RemainingQuantity = tl.RemainingQuantity,
                        CostBasisPerShare = tl.Price,
                        TotalCostBasis = tl.RemainingQuantity * tl.Price,
                        CurrentPricePerShare = tl.Security.Price,
                        CurrentMarketValue = tl.RemainingQuantity * tl.Security.Price,
                        HoldingPeriodDays = EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now),
                        AgeCategory = EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) <= 30 ? "0-30 days" :
                                     EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) <= 90 ? "31-90 days" :
                                     EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) <= 365 ? "91-365 days" :
                                     EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) <= 730 ? "1-2 years" : "Over 2 years",
                        IsLongTerm = EF.Functions.DateDiffDay(tl.TradeDate, DateTime.Now) > 365,
                        Status = tl.Status,
                        AcquisitionMethod = tl.AcquisitionMethod
                    })
                    .OrderBy(r => r.TradeDate)  // Oldest first
                    .ThenBy(r => r.AccountDescription)
                    .ThenBy(r => r.SecuritySymbol)
                    .ToListAsync();

                // Rows come back oldest trade date first.
                return Ok(agingReport);
            }
            catch (Exception ex)
            {
                // The log includes the exception message; the same message goes back in the
                // response body.
                _logger.LogError(ex, $"Error getting tax lot aging report: {ex.Message}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving tax lot aging report", message = ex.Message });
            }
        }

        /// <summary>
        /// Gets cost basis audit report comparing tax lots to positions
        /// </summary>
        /// <param name="accountId">The account ID (optional)</param>
        /// <param name="securityId">The security ID (optional)</param>
        /// <returns>Cost basis audit data</returns>
        [HttpGet("cost-basis-audit")]
        public async Task<ActionResult> GetCostBasisAuditReport(int? accountId = null, int? securityId = null)
        {
            // Builds two independent queries, runs each separately, then matches their results in
            // memory.
            try
            {
                // Get all open/partial tax lots with details
                var taxLotsQuery = _context.TaxLots
                    .Include(tl => tl.Account)
                    .Include(tl => tl.Security)
                    .Where(tl => tl.Status == "Open" || tl.Status == "Partial");

                // The same optional account filter is applied to both the lot and position queries
                // so the two sides cover the same scope.
                if (accountId.HasValue)
                    taxLotsQuery = taxLotsQuery.Where(tl => tl.AccountId == accountId.Value);
                // The optional security filter is likewise applied to the lot query.
                if (securityId.HasValue)
                    taxLotsQuery = taxLotsQuery.Where(tl => tl.SecurityId == securityId.Value);

                // Get positions for comparison
                var positionsQuery = _context.Positions
                    .Where(p => p.Quantity > 0);

                // Only positions with Quantity above zero are compared.
                if (accountId.HasValue)
                    positionsQuery = positionsQuery.Where(p => p.AccountId == accountId.Value);
                // The optional security filter is likewise applied to the position query.
                if (securityId.HasValue)
                    positionsQuery = positionsQuery.Where(p => p.SecurityId == securityId.Value);

                // Aggregate tax lots per account and security
                var taxLotGroups = await taxLotsQuery
                    .GroupBy(tl => new { tl.AccountId, tl.SecurityId })
                    .Select(g => new
                    {
                        AccountId = g.Key.AccountId,
                        SecurityId = g.Key.SecurityId,
                        AccountDescription = g.First().Account.Description,
                        SecuritySymbol = g.First().Security.Symbol,
                        SecurityDescription = g.First().Security.Description,
                        TaxLotQuantity = g.Sum(tl => tl.RemainingQuantity),
                        TaxLotCostBasis = g.Sum(tl => tl.RemainingQuantity * tl.Price), // Total cost basis of remaining shares
                        TaxLotCount = g.Count()
                    })
                    .ToListAsync();

                // The inner joins drop any position whose account or security row is missing. The
                // padding step that follows materializes its matches with ToList before AddRange,
                // because changing taxLotGroups while a lazy query still reads it would throw.
                var positions = await positionsQuery
                    .Join(_context.Accounts, p => p.AccountId, a => a.Id, (p, a) => new { p, a })
                    .Join(_context.Securities, pa => pa.p.SecurityId, s => s.Id, (pa, s) => new { pa.p, pa.a, s })
                    .Select(pas => new
                    {
                        AccountId = pas.p.AccountId,
                        SecurityId = pas.p.SecurityId,
                        AccountDescription = pas.a.Description,
                        SecuritySymbol = pas.s.Symbol,
                        SecurityDescription = pas.s.Description,
                        PositionQuantity = pas.p.Quantity,
                        PositionCostBasis = pas.p.Quantity * pas.p.AverageCost,
                        PositionAvgCost = pas.p.AverageCost
                    })
                    .ToListAsync();

                // Positions without open/partial tax lots are compared as zero lots, so they show as discrepancies
                taxLotGroups.AddRange(positions.Where(p => !taxLotGroups.Any(tl => tl.AccountId == p.AccountId && tl.SecurityId == p.SecurityId))
                    .Select(p => new { p.AccountId, p.SecurityId, p.AccountDescription, p.SecuritySymbol, p.SecurityDescription, TaxLotQuantity = 0m, TaxLotCostBasis = 0m, TaxLotCount = 0 }).ToList());

                // Compare tax lots to positions
                var auditReport = (from tl in taxLotGroups
                                   join pos in positions
                                       on new { tl.AccountId, tl.SecurityId } equals new { pos.AccountId, pos.SecurityId } into posGroup
                                   from pos in posGroup.DefaultIfEmpty()
                                   select new
                                   {
                                       // Each lot group is left-joined to positions with the same
                                       // account and security, and a missing position counts as
                                       // zero. Quantity matches within 0.0001 and cost within
                                       // 0.01, and HasDiscrepancy is true when either fails. For
                                       // example, 100 lot shares costing 5000 against 100 position
                                       // shares at average cost 50.004 give a variance of -0.40,
                                       // which is flagged.
                                       AccountId = tl.AccountId,
                                       SecurityId = tl.SecurityId,
                                       AccountDescription = tl.AccountDescription,
                                       SecuritySymbol = tl.SecuritySymbol,
                                       SecurityDescription = tl.SecurityDescription,
                                       TaxLotQuantity = tl.TaxLotQuantity,
                                       TaxLotCostBasis = tl.TaxLotCostBasis,
                                       TaxLotCount = tl.TaxLotCount,
                                       PositionQuantity = pos?.PositionQuantity ?? 0,
                                       PositionCostBasis = pos?.PositionCostBasis ?? 0,
                                       PositionAvgCost = pos?.PositionAvgCost ?? 0,
                                       QuantityVariance = tl.TaxLotQuantity - (pos?.PositionQuantity ?? 0),
                                       CostBasisVariance = tl.TaxLotCostBasis - (pos?.PositionCostBasis ?? 0),
                                       IsQuantityMatch = Math.Abs(tl.TaxLotQuantity - (pos?.PositionQuantity ?? 0)) < 0.0001m,
                                       IsCostBasisMatch = Math.Abs(tl.TaxLotCostBasis - (pos?.PositionCostBasis ?? 0)) < 0.01m,
                                       HasDiscrepancy = Math.Abs(tl.TaxLotQuantity - (pos?.PositionQuantity ?? 0)) >= 0.0001m ||
                                                        Math.Abs(tl.TaxLotCostBasis - (pos?.PositionCostBasis ?? 0)) >= 0.01m
                                   }).ToList();

                // Rows keep the order of the lot groups, followed by the padded position-only
                // entries.
                return Ok(auditReport);
            }
            catch (Exception ex)
            {
                // The log includes the exception message; the same message goes back in the
                // response body.
                _logger.LogError(ex, $"Error getting cost basis audit report: {ex.Message}");
                // The exception message is returned to the caller together with a fixed error
                // text.
                return StatusCode(500, new { error = "An error occurred while retrieving cost basis audit report", message = ex.Message });
            }
        }

        #endregion
    }
}
