/*
 * Exposes a REST API for PayMaster records and their expense categories. Reads use EF Core LINQ
 * queries, while PayMaster create, update and delete run stored procedures through raw SQL with
 * bound parameters. Expense categories are written through EF change tracking instead. Every
 * action wraps its work in try/catch, logs the exception and answers 500 with the exception
 * message. Create chains into GetById so the response carries the row as read back from the
 * database.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name minus "Controller", so every route below
    /// starts with api/PayMaster.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class PayMasterController : ControllerBase
    {
        /// <summary>
        /// One injected context serves both the LINQ queries and the raw stored-procedure calls in
        /// this controller.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PayMasterController> _logger;

        public PayMasterController(ApplicationDbContext context, ILogger<PayMasterController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/PayMaster
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PayMaster>>> GetAll()
        {
            try
            {
                // Returns only rows with Active set and has no Include calls, so unlike the
                // portfolio query the related account objects are not explicitly loaded here.
                var payMasters = await _context.PayMasters
                    .Where(pm => pm.Active)
                    .ToListAsync();
                return Ok(payMasters);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all PayMasters");
                // This log-then-500 pattern repeats in every action, and the client receives
                // ex.Message in the response body.
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // GET: api/PayMaster/5
        [HttpGet("{id}")]
        public async Task<ActionResult<PayMaster>> GetById(int id)
        {
            try
            {
                // No Active filter here, so an inactive PayMaster is still returned by id; Create
                // depends on this lookup to read back a new row whatever its Active value.
                var payMaster = await _context.PayMasters
                    .FirstOrDefaultAsync(pm => pm.Id == id);

                if (payMaster == null)
                {
                    return NotFound();
                }

                return Ok(payMaster);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting PayMaster with id {id}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // GET: api/PayMaster/portfolio/1
        [HttpGet("portfolio/{portfolioId}")]
        public async Task<ActionResult<IEnumerable<PayMaster>>> GetPayMastersByPortfolio(int portfolioId)
        {
            try
            {
                // Eagerly loads the gross, three net and 401K account navigations in one query. A
                // portfolio with no active PayMasters yields 200 with an empty list, not 404.
                var payMasters = await _context.PayMasters
                    .Include(pm => pm.GrossPayAccount)
                    .Include(pm => pm.NetPayAccount1)
                    .Include(pm => pm.NetPayAccount2)
                    .Include(pm => pm.NetPayAccount3)
                    .Include(pm => pm.Retirement401KAccount)
                    .Where(pm => pm.PortfolioId == portfolioId && pm.Active)
                    .ToListAsync();

                return Ok(payMasters);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting PayMasters for portfolio {portfolioId}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // POST: api/PayMaster
        [HttpPost]
        public async Task<ActionResult<PayMaster>> Create(PayMaster payMaster)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The procedure writes the new key into this output parameter; it must be declared
                // Output with SqlDbType.Int for the cast after the call to read it.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };

                // EXEC binds these placeholders by position, so their order in the command text
                // must match the procedure's parameter list. The optional account ids are sent as
                // DBNull.Value because an ADO.NET parameter whose Value is null is treated as not
                // supplied rather than as SQL NULL.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertPayMaster @PortfolioId, @Description, @Active, @GrossPayAccountId, @NetPayAccount1Id, @NetPayAccount2Id, @NetPayAccount3Id, @Retirement401KAccountId, @NetPayAccount1Percentage, @NetPayAccount2Percentage, @NetPayAccount3Percentage, @Id OUTPUT",
                    new SqlParameter("@PortfolioId", payMaster.PortfolioId),
                    new SqlParameter("@Description", payMaster.Description),
                    new SqlParameter("@Active", payMaster.Active),
                    new SqlParameter("@GrossPayAccountId", payMaster.GrossPayAccountId),
                    new SqlParameter("@NetPayAccount1Id", payMaster.NetPayAccount1Id),
                    new SqlParameter("@NetPayAccount2Id", payMaster.NetPayAccount2Id ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount3Id", payMaster.NetPayAccount3Id ?? (object)DBNull.Value),
                    new SqlParameter("@Retirement401KAccountId", payMaster.Retirement401KAccountId ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount1Percentage", payMaster.NetPayAccount1Percentage),
                    new SqlParameter("@NetPayAccount2Percentage", payMaster.NetPayAccount2Percentage),
                    new SqlParameter("@NetPayAccount3Percentage", payMaster.NetPayAccount3Percentage),
                    idParam
                );

                // If the procedure leaves the output unset, Value is DBNull and this cast throws,
                // which the catch turns into a 500.
                var newId = (int)idParam.Value;
                // Reuses the GetById action. Its ActionResult holds an OkObjectResult when the row
                // is found and a NotFoundResult otherwise, which the type test below
                // distinguishes.
                var createdPayMaster = await GetById(newId);

                var okResult = createdPayMaster.Result as OkObjectResult;
                if (okResult != null)
                {
                    // Produces 201 with a Location header built from the GetById route, e.g.
                    // api/PayMaster/42 for newId 42, and the loaded entity as the body.
                    return CreatedAtAction("GetById", new { id = newId }, okResult.Value);
                }

                return StatusCode(500, "Failed to retrieve created PayMaster");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating PayMaster");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // PUT: api/PayMaster/5
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, PayMaster payMaster)
        {
            try
            {
                // The route id and the body id must agree, so a PUT to api/PayMaster/5 with Id 6
                // in the body is rejected before any SQL runs.
                if (id != payMaster.Id)
                {
                    return BadRequest("ID mismatch");
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The affected-row count returned by ExecuteSqlRawAsync is not checked, so the
                // response is 204 whenever the procedure completes without raising an error,
                // including for an id that does not exist.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePayMaster @Id, @PortfolioId, @Description, @Active, @GrossPayAccountId, @NetPayAccount1Id, @NetPayAccount2Id, @NetPayAccount3Id, @Retirement401KAccountId, @NetPayAccount1Percentage, @NetPayAccount2Percentage, @NetPayAccount3Percentage",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@PortfolioId", payMaster.PortfolioId),
                    new SqlParameter("@Description", payMaster.Description),
                    new SqlParameter("@Active", payMaster.Active),
                    new SqlParameter("@GrossPayAccountId", payMaster.GrossPayAccountId),
                    new SqlParameter("@NetPayAccount1Id", payMaster.NetPayAccount1Id),
                    new SqlParameter("@NetPayAccount2Id", payMaster.NetPayAccount2Id ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount3Id", payMaster.NetPayAccount3Id ?? (object)DBNull.Value),
                    new SqlParameter("@Retirement401KAccountId", payMaster.Retirement401KAccountId ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount1Percentage", payMaster.NetPayAccount1Percentage),
                    new SqlParameter("@NetPayAccount2Percentage", payMaster.NetPayAccount2Percentage),
                    new SqlParameter("@NetPayAccount3Percentage", payMaster.NetPayAccount3Percentage)
                );

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating PayMaster with id {id}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // DELETE: api/PayMaster/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                // The interpolated id becomes a DbParameter rather than text spliced into the SQL.
                await _context.Database.ExecuteSqlInterpolatedAsync($"EXEC usp_DeletePayMaster @Id={id}");
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting PayMaster with id {id}");
                // Existence is checked only after a failure. A missing id then maps to 404, and
                // any other failure stays a 500. The check is a synchronous query run inside the
                // async action.
                if (!PayMasterExists(id))
                {
                    return NotFound();
                }
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // GET: api/PayMaster/5/expense-categories
        [HttpGet("{id}/expense-categories")]
        public async Task<ActionResult<IEnumerable<PayMasterExpenseCategory>>> GetPayMasterExpenseCategories(int id)
        {
            try
            {
                // Filters to the given PayMaster's active categories and loads FinCatg for each
                // one. An unknown PayMaster id gives an empty 200 list.
                var expenseCategories = await _context.PayMasterExpenseCategories
                    .Include(ec => ec.FinCatg)
                    .Where(ec => ec.PayMasterId == id && ec.Active)
                    .ToListAsync();

                return Ok(expenseCategories);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting expense categories for PayMaster {id}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // POST: api/PayMaster/5/expense-categories
        [HttpPost("{id}/expense-categories")]
        public async Task<ActionResult<PayMasterExpenseCategory>> AddExpenseCategory(int id, PayMasterExpenseCategory expenseCategory)
        {
            try
            {
                // The parent id in the route must match PayMasterId in the body, so a category
                // cannot be attached to a different PayMaster than the URL names.
                if (id != expenseCategory.PayMasterId)
                {
                    return BadRequest("PayMaster ID mismatch");
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Server-side UTC timestamps overwrite whatever the client sent in these two
                // fields.
                expenseCategory.CreatedAt = DateTime.UtcNow;
                expenseCategory.UpdatedAt = DateTime.UtcNow;
                _context.PayMasterExpenseCategories.Add(expenseCategory);
                // After saving, EF writes the store-generated key back onto expenseCategory.Id,
                // which the reload below uses.
                await _context.SaveChangesAsync();

                // Re-queries the new row so the response includes its FinCatg navigation, which
                // the posted body would not carry.
                var createdExpenseCategory = await _context.PayMasterExpenseCategories
                    .Include(ec => ec.FinCatg)
                    .FirstOrDefaultAsync(ec => ec.Id == expenseCategory.Id);

                // The Location header points at the parent's category list, e.g.
                // api/PayMaster/5/expense-categories, since there is no single-category GET route.
                return CreatedAtAction(nameof(GetPayMasterExpenseCategories),
                    new { id = expenseCategory.PayMasterId }, createdExpenseCategory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding expense category");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // PUT: api/PayMaster/expense-categories/5
        [HttpPut("expense-categories/{id}")]
        public async Task<IActionResult> UpdateExpenseCategory(int id, PayMasterExpenseCategory expenseCategory)
        {
            try
            {
                // The route id must equal the body's Id; a mismatch returns a bare 400 without a
                // message.
                if (id != expenseCategory.Id)
                {
                    return BadRequest();
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                expenseCategory.UpdatedAt = DateTime.UtcNow;
                // Attaches the detached body as Modified, so EF writes every mapped column from
                // the request. Fields the client omits are therefore saved as their default
                // values.
                _context.Entry(expenseCategory).State = EntityState.Modified;
                // Excludes CreatedAt from the UPDATE so the stored creation time survives even
                // though the request body does not carry it. If no row matches the id, EF reports
                // zero rows affected as a concurrency exception, which surfaces here as a 500.
                _context.Entry(expenseCategory).Property(ec => ec.CreatedAt).IsModified = false;
                await _context.SaveChangesAsync();

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating expense category with id {id}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        // DELETE: api/PayMaster/expense-categories/5
        [HttpDelete("expense-categories/{id}")]
        public async Task<IActionResult> DeleteExpenseCategory(int id)
        {
            try
            {
                // FindAsync checks entities already tracked by the context before querying the
                // database by primary key.
                var expenseCategory = await _context.PayMasterExpenseCategories.FindAsync(id);
                if (expenseCategory == null)
                {
                    return NotFound();
                }

                // This is a real row removal through EF, unlike PayMaster deletion, which goes
                // through the stored procedure, and it ignores the Active flag.
                _context.PayMasterExpenseCategories.Remove(expenseCategory);
                await _context.SaveChangesAsync();

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting expense category with id {id}");
                return StatusCode(500, $"Internal server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs a synchronous EXISTS-style query; it is called only from Delete's error path to
        /// choose between 404 and 500.
        /// </summary>
        private bool PayMasterExists(int id)
        {
            return _context.PayMasters.Any(e => e.Id == id);
        }
    }
}
