/*
 * Serves generic REST create, read, update and delete endpoints for any entity class, so a derived
 * controller only supplies the context and logger. Each action goes through a GenericRepository
 * built on the injected context. KeyOf reads the primary key from the EF model, so no shared Id
 * interface is needed. Every action catches exceptions, logs them with the type name and returns a
 * 500 with a short message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Repositories;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token becomes the derived class name without its Controller suffix, so each
    /// subclass gets its own path.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public abstract class BaseController<T> : ControllerBase where T : class
    {
        /// <summary>
        /// Protected so subclasses can run their own queries. KeyOf also reads the EF model from
        /// it.
        /// </summary>
        protected readonly ApplicationDbContext _context;
        protected readonly ILogger<BaseController<T>> _logger;
        private readonly IGenericRepository<T> _repository;

        protected BaseController(ApplicationDbContext context, ILogger<BaseController<T>> logger)
        {
            _context = context;
            _logger = logger;
            // The repository is built on the same context instance, so subclass queries and these
            // actions share one change tracker.
            _repository = new GenericRepository<T>(context);
        }

        [HttpGet]
        public virtual async Task<ActionResult<IEnumerable<T>>> GetAll()
        {
            try
            {
                // The repository's result is returned as it is, with no paging or filtering.
                return Ok(await _repository.GetAllAsync());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching {Type} list", typeof(T).Name);
                return StatusCode(500, $"An error occurred while fetching {typeof(T).Name} records");
            }
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult<T>> GetById(int id)
        {
            try
            {
                // A null result is the only case that becomes a 404.
                var entity = await _repository.GetByIdAsync(id);
                if (entity == null)
                {
                    return NotFound();
                }
                return Ok(entity);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching {Type} with id {Id}", typeof(T).Name, id);
                return StatusCode(500, $"An error occurred while fetching the {typeof(T).Name}");
            }
        }

        [HttpPost]
        public virtual async Task<ActionResult<T>> Create(T entity)
        {
            try
            {
                await _repository.AddAsync(entity);
                // The key is read after AddAsync, so a key set by the database on insert is
                // already on the entity.
                var key = KeyOf(entity);
                // A key of several columns has no GetById route to link to
                return key == null
                    ? StatusCode(StatusCodes.Status201Created, entity)
                    : CreatedAtAction(nameof(GetById), new { id = key }, entity);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating {Type}", typeof(T).Name);
                return StatusCode(500, $"An error occurred while creating the {typeof(T).Name}");
            }
        }

        [HttpPut("{id}")]
        public virtual async Task<IActionResult> Update(int id, T entity)
        {
            // The route id must equal the entity's own mapped key, or the update is rejected
            // before the repository is called.
            if (!Equals(KeyOf(entity), id))
            {
                return BadRequest("ID mismatch");
            }

            try
            {
                // A concurrency exception from here is treated as a missing row and becomes a 404
                // with no log entry.
                await _repository.UpdateAsync(entity);
                return NoContent();
            }
            catch (DbUpdateConcurrencyException)
            {
                // No row with that id
                return NotFound();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating {Type} with id {Id}", typeof(T).Name, id);
                return StatusCode(500, $"An error occurred while updating the {typeof(T).Name}");
            }
        }

        [HttpDelete("{id}")]
        public virtual async Task<IActionResult> Delete(int id)
        {
            try
            {
                // Existence is checked first so a missing id gives 404 rather than reaching
                // DeleteAsync.
                if (await _repository.GetByIdAsync(id) == null)
                {
                    return NotFound();
                }
                await _repository.DeleteAsync(id);
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting {Type} with id {Id}", typeof(T).Name, id);
                return StatusCode(500, $"An error occurred while deleting the {typeof(T).Name}");
            }
        }

        // The entity's key value as EF maps it (T shares no interface; some have no Id)
        private object KeyOf(T entity)
        {
            // FindEntityType gives null when T is not in the model, and FindPrimaryKey gives null
            // for a keyless type.
            var key = _context.Model.FindEntityType(typeof(T))?.FindPrimaryKey();
            // Only a single-column key whose property has a CLR PropertyInfo yields a value.
            // Composite keys and shadow keys yield null.
            return key == null || key.Properties.Count != 1
                ? null
                : key.Properties[0].PropertyInfo?.GetValue(entity);
        }
    }
}
