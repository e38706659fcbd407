/*
 * Serves HTTP endpoints to list, read, create, update, reorder and delete expense categories, each
 * linked to a pay master and a financial category. The full list and single-item reads use EF Core
 * LINQ projections into DTOs. The per-pay-master read and every write run stored procedures
 * through raw SQL with SqlParameter values. Each endpoint catches any exception, logs it and
 * answers 500 with the exception message. Delete also checks whether the row exists, so it can
 * answer 404 instead.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using System.Data;
using Microsoft.Data.SqlClient;

namespace portBE.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class PayMasterExpenseCategoryController : ControllerBase
    {
        /// <summary>
        /// Scoped database context supplied by dependency injection; every endpoint's reads and
        /// procedure calls go through it.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PayMasterExpenseCategoryController> _logger;

        public PayMasterExpenseCategoryController(ApplicationDbContext context, ILogger<PayMasterExpenseCategoryController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/PayMasterExpenseCategory
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PayMasterExpenseCategoryDTO>>> GetAll()
        {
            try
            {
                // Only rows with Active set are returned. Related descriptions are read inside the
                // Select, so SQL selects just the DTO columns. A missing pay master or financial
                // category becomes an empty string rather than null.
                var expenseCategories = await _context.PayMasterExpenseCategories
                    .Include(ec => ec.PayMaster)
                    .Include(ec => ec.FinCatg)
                    .Where(ec => ec.Active)
                    .Select(ec => new PayMasterExpenseCategoryDTO
                    {
                        Id = ec.Id,
                        PayMasterId = ec.PayMasterId,
                        PayMasterDescription = ec.PayMaster != null ? ec.PayMaster.Description : string.Empty,
                        FinCatgId = ec.FinCatgId,
                        FinCatgDescription = ec.FinCatg != null ? ec.FinCatg.Description : string.Empty,
                        Description = ec.Description,
                        CategoryType = ec.CategoryType,
                        IsPreTax = ec.IsPreTax,
                        IsPostTax = ec.IsPostTax,
                        Active = ec.Active,
                        SortOrder = ec.SortOrder,
                        CreatedAt = ec.CreatedAt,
                        UpdatedAt = ec.UpdatedAt
                    })
                    .OrderBy(ec => ec.SortOrder)
                    .ToListAsync();

                // An empty table, or one with no active rows, still gives 200 with an empty array.
                return Ok(expenseCategories);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all PayMasterExpenseCategories");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // GET: api/PayMasterExpenseCategory/paymaster/5
        [HttpGet("paymaster/{payMasterId}")]
        public async Task<ActionResult<IEnumerable<PayMasterExpenseCategoryDTO>>> GetByPayMasterId(int payMasterId)
        {
            try
            {
                // SqlQueryRaw maps result columns to DTO properties by name, so the procedure's
                // column names must match PayMasterExpenseCategoryDTO. Filtering and ordering are
                // decided inside the procedure. A pay master id with no categories returns 200
                // with an empty list, not 404.
                var expenseCategories = await _context.Database
                    .SqlQueryRaw<PayMasterExpenseCategoryDTO>(
                        "EXEC usp_SelectPayMasterExpenseCategoriesByPayMasterId @PayMasterId",
                        new SqlParameter("@PayMasterId", payMasterId)
                    )
                    .ToListAsync();

                return Ok(expenseCategories);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting PayMasterExpenseCategories for PayMasterId {payMasterId}");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // GET: api/PayMasterExpenseCategory/5
        [HttpGet("{id}")]
        public async Task<ActionResult<PayMasterExpenseCategoryDTO>> Get(int id)
        {
            try
            {
                // This query has no Active filter, unlike GetAll, so an inactive category can
                // still be fetched by id.
                var expenseCategory = await _context.PayMasterExpenseCategories
                    .Include(ec => ec.PayMaster)
                    .Include(ec => ec.FinCatg)
                    .Where(ec => ec.Id == id)
                    .Select(ec => new PayMasterExpenseCategoryDTO
                    {
                        Id = ec.Id,
                        PayMasterId = ec.PayMasterId,
                        PayMasterDescription = ec.PayMaster != null ? ec.PayMaster.Description : string.Empty,
                        FinCatgId = ec.FinCatgId,
                        FinCatgDescription = ec.FinCatg != null ? ec.FinCatg.Description : string.Empty,
                        Description = ec.Description,
                        CategoryType = ec.CategoryType,
                        IsPreTax = ec.IsPreTax,
                        IsPostTax = ec.IsPostTax,
                        Active = ec.Active,
                        SortOrder = ec.SortOrder,
                        CreatedAt = ec.CreatedAt,
                        UpdatedAt = ec.UpdatedAt
                    })
                    .FirstOrDefaultAsync();

                // FirstOrDefaultAsync yields null when no row has this id, which becomes a 404.
                if (expenseCategory == null)
                {
                    return NotFound();
                }

                return Ok(expenseCategory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting PayMasterExpenseCategory with id {id}");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // POST: api/PayMasterExpenseCategory
        [HttpPost]
        public async Task<ActionResult<PayMasterExpenseCategory>> Create(PayMasterExpenseCategory expenseCategory)
        {
            try
            {
                // The procedure writes the new row's key into this output parameter. Its Value is
                // only readable after ExecuteSqlRawAsync completes.
                var outputParameter = new SqlParameter("@Id", SqlDbType.Int)
                {
                    Direction = ParameterDirection.Output
                };

                // The procedure receives its arguments by position, so this parameter order must
                // match its declared order. The posted Id, CreatedAt and UpdatedAt are not passed.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertPayMasterExpenseCategory @PayMasterId, @FinCatgId, @Description, @CategoryType, @IsPreTax, @IsPostTax, @Active, @SortOrder, @Id OUTPUT",
                    new SqlParameter("@PayMasterId", expenseCategory.PayMasterId),
                    new SqlParameter("@FinCatgId", expenseCategory.FinCatgId),
                    new SqlParameter("@Description", expenseCategory.Description),
                    new SqlParameter("@CategoryType", expenseCategory.CategoryType),
                    new SqlParameter("@IsPreTax", expenseCategory.IsPreTax),
                    new SqlParameter("@IsPostTax", expenseCategory.IsPostTax),
                    new SqlParameter("@Active", expenseCategory.Active),
                    new SqlParameter("@SortOrder", expenseCategory.SortOrder),
                    outputParameter
                );

                // If the procedure leaves @Id unset, Value is DBNull and this cast throws, which
                // the catch turns into a 500.
                int id = (int)outputParameter.Value;
                expenseCategory.Id = id;

                // The Location header points at Get with the new id. The response body is the
                // posted object with only Id filled in, not a reloaded row, so timestamps and
                // descriptions are not populated from the database.
                return CreatedAtAction(nameof(Get), new { id }, expenseCategory);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error creating PayMasterExpenseCategory");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // PUT: api/PayMasterExpenseCategory/5
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, PayMasterExpenseCategory expenseCategory)
        {
            // The route id and body id must agree. For example, PUT /5 with a body Id of 6 returns
            // 400 before any database call.
            if (id != expenseCategory.Id)
            {
                return BadRequest();
            }

            try
            {
                // The affected-row count returned here is discarded, so the endpoint answers 204
                // whether or not a row with this id was changed.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePayMasterExpenseCategory @Id, @PayMasterId, @FinCatgId, @Description, @CategoryType, @IsPreTax, @IsPostTax, @Active, @SortOrder",
                    new SqlParameter("@Id", id),
                    new SqlParameter("@PayMasterId", expenseCategory.PayMasterId),
                    new SqlParameter("@FinCatgId", expenseCategory.FinCatgId),
                    new SqlParameter("@Description", expenseCategory.Description),
                    new SqlParameter("@CategoryType", expenseCategory.CategoryType),
                    new SqlParameter("@IsPreTax", expenseCategory.IsPreTax),
                    new SqlParameter("@IsPostTax", expenseCategory.IsPostTax),
                    new SqlParameter("@Active", expenseCategory.Active),
                    new SqlParameter("@SortOrder", expenseCategory.SortOrder)
                );

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating PayMasterExpenseCategory with id {id}");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // PUT: api/PayMasterExpenseCategory/sort-order
        [HttpPut("sort-order")]
        public async Task<IActionResult> UpdateSortOrder([FromBody] List<PayMasterExpenseCategorySortOrderUpdate> sortUpdates)
        {
            try
            {
                // Each entry runs its own procedure call in sequence, and no transaction is opened
                // here. If a call fails partway, earlier entries stay updated while the client
                // receives a 500. An empty list makes no calls and returns 204.
                foreach (var update in sortUpdates)
                {
                    await _context.Database.ExecuteSqlRawAsync(
                        "EXEC usp_UpdatePayMasterExpenseCategorySortOrder @Id, @SortOrder",
                        new SqlParameter("@Id", update.Id),
                        new SqlParameter("@SortOrder", update.SortOrder)
                    );
                }

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PayMasterExpenseCategory sort orders");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        // DELETE: api/PayMasterExpenseCategory/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                // ExecuteSqlInterpolatedAsync turns {id} into a database parameter rather than
                // pasting the number into the SQL text.
                await _context.Database.ExecuteSqlInterpolatedAsync(
                    $"EXEC usp_DeletePayMasterExpenseCategory @Id={id}");

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting PayMasterExpenseCategory with id {id}");
                // Existence is only checked after the procedure throws. A failure for an id that
                // no longer exists reports 404, and any other failure reports 500. A delete that
                // succeeds without removing anything still returns 204.
                if (!PayMasterExpenseCategoryExists(id))
                {
                    return NotFound();
                }
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// This is a synchronous query, run from inside Delete's catch block. It counts any row
        /// with the id, active or not.
        /// </summary>
        private bool PayMasterExpenseCategoryExists(int id)
        {
            return _context.PayMasterExpenseCategories.Any(e => e.Id == id);
        }
    }

    /// <summary>
    /// Element of the sort-order request body, pairing a category id with its new SortOrder value.
    /// The values are passed straight to the procedure with no range or duplicate checks.
    /// </summary>
    public class PayMasterExpenseCategorySortOrderUpdate
    {
        public int Id { get; set; }
        public int SortOrder { get; set; }
    }
}
