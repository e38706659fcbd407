/*
 * Serves REST endpoints over the InflationIndices set of the EF Core context: list all, look up by
 * id or by year, create, update and delete. Create and Update both query for another row with the
 * same Year before saving and reject a match with 400. Each action catches exceptions, logs them
 * and answers 500 with a fixed message. Update is the exception: on a concurrency failure it calls
 * InflationIndexExists to choose between 404 and rethrowing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers;

[ApiController]
[Route("api/[controller]")]
public class InflationIndexController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<InflationIndexController> _logger;
    
    public InflationIndexController(ApplicationDbContext context, ILogger<InflationIndexController> logger)
    {
        _context = context;
        _logger = logger;
    }
    
    [HttpGet]
    public async Task<ActionResult<IEnumerable<InflationIndex>>> GetAll()
    {
        try
        {
            // Newest year comes first. An empty table gives 200 with an empty list, not 404.
            var inflationIndices = await _context.InflationIndices
                .OrderByDescending(i => i.Year)
                .ToListAsync();
                
            return Ok(inflationIndices);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching inflation indices");
            return StatusCode(500, "An error occurred while fetching inflation indices");
        }
    }
    
    [HttpGet("{id}")]
    public async Task<ActionResult<InflationIndex>> GetById(int id)
    {
        try
        {
            // FindAsync searches by primary key and can return an entity the context already
            // tracks without querying the database.
            var inflationIndex = await _context.InflationIndices.FindAsync(id);
            
            if (inflationIndex == null)
            {
                return NotFound();
            }
            
            return Ok(inflationIndex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching inflation index with id {Id}", id);
            return StatusCode(500, "An error occurred while fetching the inflation index");
        }
    }
    
    [HttpGet("year/{year}")]
    public async Task<ActionResult<InflationIndex>> GetByYear(int year)
    {
        try
        {
            var inflationIndex = await _context.InflationIndices
                .FirstOrDefaultAsync(i => i.Year == year);
            
            if (inflationIndex == null)
            {
                // Unlike GetById's bare 404, this response carries a message naming the missing
                // year.
                return NotFound($"No inflation index found for year {year}");
            }
            
            return Ok(inflationIndex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching inflation index for year {Year}", year);
            return StatusCode(500, "An error occurred while fetching the inflation index");
        }
    }
    
    [HttpPost]
    public async Task<ActionResult<InflationIndex>> Create(InflationIndex inflationIndex)
    {
        try
        {
            // Check if an inflation index already exists for this year
            var existingInflationIndex = await _context.InflationIndices
                .FirstOrDefaultAsync(i => i.Year == inflationIndex.Year);
                
            if (existingInflationIndex != null)
            {
                return BadRequest($"An inflation index entry for year {inflationIndex.Year} already exists");
            }
            
            // Any CreatedAt or UpdatedAt sent by the client is overwritten, and server local time
            // is used rather than UTC.
            inflationIndex.CreatedAt = DateTime.Now;
            inflationIndex.UpdatedAt = null;
            
            _context.InflationIndices.Add(inflationIndex);
            await _context.SaveChangesAsync();
            
            // Answers 201 with a Location header that points at GetById. It uses the Id the
            // database assigned during SaveChangesAsync.
            return CreatedAtAction(nameof(GetById), new { id = inflationIndex.Id }, inflationIndex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating inflation index");
            return StatusCode(500, "An error occurred while creating the inflation index");
        }
    }
    
    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, InflationIndex inflationIndex)
    {
        // The route id and the body Id must match before any database work. For example, a PUT to
        // /5 with Id 6 in the body yields 400.
        if (id != inflationIndex.Id)
        {
            return BadRequest("ID mismatch");
        }
        
        try
        {
            // Check if another inflation index exists for this year
            var existingInflationIndex = await _context.InflationIndices
                .FirstOrDefaultAsync(i => i.Year == inflationIndex.Year && i.Id != id);
                
            if (existingInflationIndex != null)
            {
                return BadRequest($"An inflation index entry for year {inflationIndex.Year} already exists");
            }
            
            inflationIndex.UpdatedAt = DateTime.Now;
            // Attaches the client's object untracked and marks every property modified, so all
            // columns are written from the request body. The next line then excludes CreatedAt, so
            // the stored creation time survives even though the body's value is not trusted.
            _context.Entry(inflationIndex).State = EntityState.Modified;
            _context.Entry(inflationIndex).Property(x => x.CreatedAt).IsModified = false;
            
            await _context.SaveChangesAsync();
            
            return NoContent();
        }
        catch (DbUpdateConcurrencyException)
        {
            // If the row no longer exists, the failed save becomes a 404. Otherwise the exception
            // is rethrown, and the sibling catch below does not handle it, so it leaves the action
            // unlogged.
            if (!await InflationIndexExists(id))
            {
                return NotFound();
            }
            
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating inflation index with id {Id}", id);
            return StatusCode(500, "An error occurred while updating the inflation index");
        }
    }
    
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        try
        {
            // Loading first means a missing id returns 404 instead of reaching SaveChangesAsync
            // with nothing to delete.
            var inflationIndex = await _context.InflationIndices.FindAsync(id);
            if (inflationIndex == null)
            {
                return NotFound();
            }
            
            _context.InflationIndices.Remove(inflationIndex);
            await _context.SaveChangesAsync();
            
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting inflation index with id {Id}", id);
            return StatusCode(500, "An error occurred while deleting the inflation index");
        }
    }
    
    /// <summary>
    /// Called only from Update's concurrency handler. It issues a fresh existence query rather than
    /// relying on tracked state.
    /// </summary>
    private async Task<bool> InflationIndexExists(int id)
    {
        return await _context.InflationIndices.AnyAsync(e => e.Id == id);
    }
} 
