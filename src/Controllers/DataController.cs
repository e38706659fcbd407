/*
 * Exposes HTTP endpoints that read and update target percentages for rebalance models and sector
 * models through SQL Server stored procedures. Each read runs one procedure via the injected
 * context and maps its rows onto entity types. Each update runs one procedure call per posted item
 * inside a single database transaction, committing only after every call succeeds. Any exception
 * is logged and turned into a 500 response with a generic message.
 */
using Microsoft.AspNetCore.Mvc;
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
    [ApiController]
    [Route("api/[controller]")]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Shared by all four actions, so the transaction begun on its Database also covers the raw
        /// EXEC calls issued through it.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<DataController> _logger;

        public DataController(ApplicationDbContext context, ILogger<DataController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// For example, GET api/Data/RebalModelTargetForRebalModel/5 binds 5 to rebalModelId.
        /// </summary>
        [HttpGet("RebalModelTargetForRebalModel/{rebalModelId}")]

        public async Task<ActionResult<IEnumerable<RebalModelTarget>>> GetRebalModelTargetForRebalModel(int rebalModelId)
        {
            try
            {
                // FromSqlInterpolated sends rebalModelId as a parameter rather than as text in the
                // SQL, and the columns the procedure returns must fit the RebalModelTarget
                // mapping.
                var rebalModelTargets = await _context.RebalModelTargets
                    .FromSqlInterpolated($"EXEC sRebalModelTargetForRebalModel @RebalModelId={rebalModelId}")
                    .ToListAsync();
                // The list converts to a 200 result, and it is empty when the procedure returns no
                // rows.
                return rebalModelTargets;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error executing sRebalModelTargetForRebalModel for RebalModelId {rebalModelId}");
                return StatusCode(500, "An error occurred while retrieving the rebal model targets");
            }
        }

        [HttpPost("UpdateModelTargets")]
        public async Task<ActionResult> UpdateModelTargets([FromBody] List<RebalModelTarget> targets)
        {
            try
            {
                // If an exception skips the commit, disposing the transaction rolls it back, so no
                // target from the batch is kept.
                using var transaction = await _context.Database.BeginTransactionAsync();
                foreach (var target in targets)
                {
                    // Each target is its own parameterized round trip, and an empty list commits
                    // nothing yet still returns Ok.
                    await _context.Database.ExecuteSqlInterpolatedAsync($"EXEC UpdateRebalModelTarget @RebalModelId={target.RebalModelId}, @AssetTypeId={target.AssetTypeId}, @AssetSubTypeId={target.AssetSubTypeId}, @TargetPercent={target.TargetPercent}");
                }
                await transaction.CommitAsync();
                return Ok("Model targets updated successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing UpdateRebalModelTarget");
                return StatusCode(500, "An error occurred while updating the model targets");
            }
        }
        [HttpGet("SectorModelTargetForSectorModel/{sectorModelId}")]

        public async Task<ActionResult<IEnumerable<SectorModelTarget>>> GetSectorModelTargetForSectorModel(int sectorModelId)
        {
            try
            {
                // Same read as the rebalance endpoint, keyed by sectorModelId instead.
                var sectorModelTargets = await _context.SectorModelTargets
                    .FromSqlInterpolated($"EXEC sSectorModelTargetForSectorModel @SectorModelId={sectorModelId}")
                    .ToListAsync();
                return sectorModelTargets;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error executing sSectorModelTargetForSectorModel for SectorModelId {sectorModelId}");
                return StatusCode(500, "An error occurred while retrieving the sector model targets");
            }
        }

        [HttpPost("UpdateSectorModelTargets")]
        public async Task<ActionResult> UpdateSectorModelTargets([FromBody] List<SectorModelTarget> targets)
        {
            try
            {
                // All-or-nothing in the same way as the rebalance update.
                using var transaction = await _context.Database.BeginTransactionAsync();
                foreach (var target in targets)
                {
                    await _context.Database.ExecuteSqlInterpolatedAsync($"EXEC UpdateSectorModelTarget @SectorModelId={target.SectorModelId}, @SectorId={target.SectorId}, @TargetPercent={target.TargetPercent}");
                }
                await transaction.CommitAsync();
                return Ok("Sector model targets updated successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing UpdateSectorModelTarget");
                return StatusCode(500, "An error occurred while updating the sector model targets");
            }
        }
    }
}
