/*
 * Serves opening tax lots over HTTP: it overrides the base controller's create, read, update and
 * delete actions and adds a lookup by account. Every database call runs a stored procedure through
 * the raw SQL methods of the EF Core context instead of LINQ over a DbSet. Reads load
 * OpeningTaxLotDto rows and convert each one in memory with ToOpeningTaxLot. Create and Update
 * call the same insert/update procedure; they differ only in whether @Id goes in as an OUTPUT
 * parameter. Each action catches any exception, logs it and returns a 500 whose body holds a
 * generic message plus the exception text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name minus "Controller", so every route below
    /// sits under api/OpeningTaxLot.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class OpeningTaxLotController : BaseController<OpeningTaxLot>
    {
        /// <summary>
        /// The same logger is also passed to the base constructor; the _context used by every
        /// action is not declared in this class and comes from the base controller.
        /// </summary>
        private readonly ILogger<OpeningTaxLotController> _logger;

        public OpeningTaxLotController(
            ApplicationDbContext context,
            ILogger<OpeningTaxLotController> logger) : base(context, logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public override async Task<ActionResult<IEnumerable<OpeningTaxLot>>> GetAll()
        {
            try
            {
                _logger.LogInformation("Attempting to retrieve all opening tax lots using stored procedure");
                // The procedure's result columns are mapped by name onto OpeningTaxLotDto
                // properties, and ToListAsync runs the EXEC. No rows gives an empty list, so the
                // response is 200 with an empty array.
                var dtos = await _context.Database
                    .SqlQueryRaw<OpeningTaxLotDto>("EXEC usp_SelectOpeningTaxLotAll")
                    .ToListAsync();
                var rows = dtos.Select(dto => dto.ToOpeningTaxLot()).ToList();

                _logger.LogInformation($"Successfully retrieved {rows.Count} opening tax lots");
                return Ok(rows);
            }
            catch (Exception ex)
            {
                // A structured template is used here, while the other actions log with
                // interpolated strings.
                _logger.LogError(ex, "Error in GetAll: {Message}", ex.Message);
                // The client receives ex.Message as well as the fixed text, so database error
                // wording reaches the response body.
                return StatusCode(500, new
                {
                    message = "An error occurred while retrieving opening tax lots. Please try again later.",
                    error = ex.Message
                });
            }
        }

        [HttpGet("{id}")]
        public override async Task<ActionResult<OpeningTaxLot>> GetById(int id)
        {
            try
            {
                _logger.LogInformation($"Attempting to retrieve opening tax lot with ID: {id}");
                // The id is bound as a SqlParameter rather than spliced into the command text.
                var idParam = new SqlParameter("@Id", id);
                // An EXEC statement cannot be composed with further LINQ operators, so the rows
                // are fully loaded before any filtering.
                var dtos = await _context.Database
                    .SqlQueryRaw<OpeningTaxLotDto>("EXEC usp_SelectOpeningTaxLot @Id", idParam)
                    .ToListAsync();
                // FirstOrDefault runs in memory on the loaded list. Zero rows leads to the 404
                // below, and if the procedure returns several rows only the first is used.
                var dto = dtos.FirstOrDefault();

                if (dto == null)
                {
                    _logger.LogWarning($"Opening tax lot with ID: {id} not found.");
                    return NotFound();
                }
                var openingTaxLot = dto.ToOpeningTaxLot();

                _logger.LogInformation($"Successfully retrieved opening tax lot with ID: {id}");
                return Ok(openingTaxLot);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving opening tax lot with ID: {id}. Message: {ex.Message}");
                return StatusCode(500, new
                {
                    message = $"An error occurred while retrieving opening tax lot with ID: {id}. Please try again later.",
                    error = ex.Message
                });
            }
        }

        [HttpPost]
        public override async Task<ActionResult<OpeningTaxLot>> Create(OpeningTaxLot openingTaxLot)
        {
            try
            {
                if (openingTaxLot == null)
                {
                    _logger.LogWarning("Attempt to create opening tax lot with null value");
                    return BadRequest("Opening tax lot cannot be null");
                }

                // Nothing is validated beyond the null check; AccountId, SecurityId and the other
                // values go to the procedure as they are.
                _logger.LogInformation($"Attempting to create opening tax lot for Account: {openingTaxLot.AccountId}, Security: {openingTaxLot.SecurityId}");

                // Create output parameter for ID
                var idParam = new SqlParameter
                {
                    ParameterName = "@Id",
                    SqlDbType = System.Data.SqlDbType.Int,
                    Direction = System.Data.ParameterDirection.Output
                };

                // The order of these parameters does not matter to SqlClient, but each name must
                // match a placeholder in the EXEC text below.
                var parameters = new[]
                {
                    idParam,
                    new SqlParameter("@AccountId", openingTaxLot.AccountId),
                    new SqlParameter("@SecurityId", openingTaxLot.SecurityId),
                    new SqlParameter("@OpeningQuantity", openingTaxLot.OpeningQuantity),
                    new SqlParameter("@OpeningCostBasis", openingTaxLot.OpeningCostBasis),
                    new SqlParameter("@OpeningDate", openingTaxLot.OpeningDate),
                    new SqlParameter("@Status", openingTaxLot.Status ?? "Open")
                };

                // The OUTPUT keyword after @Id in the command text is what sends the procedure's
                // value back into idParam; without it idParam.Value stays unset even though
                // Direction is Output.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertUpdateOpeningTaxLot @Id OUTPUT, @AccountId, @SecurityId, @OpeningQuantity, @OpeningCostBasis, @OpeningDate, @Status",
                    parameters);

                // Get the new ID from the output parameter
                var newId = (int)idParam.Value!;
                // If the procedure leaves @Id as NULL, the (int) cast above throws, and the catch
                // returns 500 even though a row may already have been written.
                openingTaxLot.Id = newId;
                
                // Fetch the created record using stored procedure
                var fetchParam = new SqlParameter("@Id", newId);
                // The new row is read back so the response body shows it as stored in the
                // database, not as the client sent it.
                var dtos = await _context.Database
                    .SqlQueryRaw<OpeningTaxLotDto>("EXEC usp_SelectOpeningTaxLot @Id", fetchParam)
                    .ToListAsync();
                var dto = dtos.FirstOrDefault();
                // If the read-back finds no row, createdRecord is null and the 201 response has an
                // empty body.
                var createdRecord = dto?.ToOpeningTaxLot();

                _logger.LogInformation($"Successfully created opening tax lot with ID: {newId}");
                // CreatedAtAction builds the Location header from the GetById route; for example,
                // newId 42 gives api/OpeningTaxLot/42.
                return CreatedAtAction(nameof(GetById), new { id = newId }, createdRecord);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Create: {Message}", ex.Message);
                return StatusCode(500, new
                {
                    message = "An error occurred while creating the opening tax lot. Please try again later.",
                    error = ex.Message
                });
            }
        }

        [HttpPut("{id}")]
        public override async Task<IActionResult> Update(int id, OpeningTaxLot openingTaxLot)
        {
            try
            {
                // The route id must equal the body's Id. For example, PUT api/OpeningTaxLot/5 with
                // a body Id of 6 returns 400 and never calls the procedure.
                if (id != openingTaxLot.Id)
                {
                    _logger.LogWarning($"ID mismatch: URL ID: {id}, Object ID: {openingTaxLot.Id}");
                    return BadRequest("ID mismatch");
                }

                _logger.LogInformation($"Attempting to update opening tax lot with ID: {id}");

                var parameters = new[]
                {
                    new SqlParameter("@Id", id),
                    new SqlParameter("@AccountId", openingTaxLot.AccountId),
                    new SqlParameter("@SecurityId", openingTaxLot.SecurityId),
                    new SqlParameter("@OpeningQuantity", openingTaxLot.OpeningQuantity),
                    new SqlParameter("@OpeningCostBasis", openingTaxLot.OpeningCostBasis),
                    new SqlParameter("@OpeningDate", openingTaxLot.OpeningDate),
                    new SqlParameter("@Status", openingTaxLot.Status ?? "Open")
                };

                // Without OUTPUT, @Id is an input that the shared procedure receives as the row to
                // update. The affected-row count is discarded, so the action returns 204 whether
                // or not a row matched.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertUpdateOpeningTaxLot @Id, @AccountId, @SecurityId, @OpeningQuantity, @OpeningCostBasis, @OpeningDate, @Status",
                    parameters);

                _logger.LogInformation($"Successfully updated opening tax lot with ID: {id}");
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating opening tax lot with ID: {id}. Message: {ex.Message}");
                return StatusCode(500, new
                {
                    message = "An error occurred while updating the opening tax lot. Please try again later.",
                    error = ex.Message
                });
            }
        }

        [HttpDelete("{id}")]
        public override async Task<IActionResult> Delete(int id)
        {
            try
            {
                _logger.LogInformation($"Attempting to delete opening tax lot with ID: {id}");

                var parameters = new[]
                {
                    new SqlParameter("@Id", id)
                };

                // As in Update, the returned row count is ignored, so an id with no matching row
                // still produces 204.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_DeleteOpeningTaxLot @Id",
                    parameters);

                _logger.LogInformation($"Successfully deleted opening tax lot with ID: {id}");
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting opening tax lot with ID: {id}. Message: {ex.Message}");
                return StatusCode(500, new
                {
                    message = "An error occurred while deleting the opening tax lot. Please try again later.",
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// This is an extra endpoint rather than an override, reached at
        /// api/OpeningTaxLot/ByAccount/{accountId}.
        /// </summary>
        [HttpGet("ByAccount/{accountId}")]
        public async Task<ActionResult<IEnumerable<OpeningTaxLot>>> GetByAccount(int accountId)
        {
            try
            {
                _logger.LogInformation($"Attempting to retrieve opening tax lots for Account: {accountId}");

                var accountIdParam = new SqlParameter("@AccountId", accountId);
                var dtos = await _context.Database
                    .SqlQueryRaw<OpeningTaxLotDto>("EXEC usp_SelectOpeningTaxLotByAccount @AccountId", accountIdParam)
                    .ToListAsync();
                // An account with no lots returns 200 with an empty array, not 404 as GetById does
                // for a missing id.
                var rows = dtos.Select(dto => dto.ToOpeningTaxLot()).ToList();

                _logger.LogInformation($"Successfully retrieved {rows.Count} opening tax lots for Account: {accountId}");
                return Ok(rows);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving opening tax lots for Account: {accountId}. Message: {ex.Message}");
                return StatusCode(500, new
                {
                    message = $"An error occurred while retrieving opening tax lots for Account: {accountId}. Please try again later.",
                    error = ex.Message
                });
            }
        }
    }
}
