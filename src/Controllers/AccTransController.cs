/*
 * Serves a signed-in user's bank transactions over HTTP. One endpoint pulls transactions from the
 * SimpleFIN service into the AccTrans table, and three read endpoints list the stored rows, list
 * distinct accounts, or total them per account. Every action first requires the caller's
 * NameIdentifier claim to equal the userInfoId in the route. The read endpoints only see rows that
 * an earlier sync stored. Any exception is logged with the user id and returned as a 500 with a
 * generic message.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using portBE.Services;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AccTransController : ControllerBase
    {
        private readonly SimplefinService _simplefinService;
        private readonly ApplicationDbContext _context;
        private readonly ILogger<AccTransController> _logger;

        public AccTransController(
            SimplefinService simplefinService,
            ApplicationDbContext context,
            ILogger<AccTransController> logger)
        {
            _simplefinService = simplefinService;
            _context = context;
            _logger = logger;
        }

        [HttpPost("sync/{userInfoId}")]
        public async Task<IActionResult> SyncTransactions(int userInfoId)
        {
            try
            {
                // The claim string is compared with the id's text form. A missing claim yields
                // null, which never matches, so an unauthenticated caller gets 401.
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != userInfoId.ToString())
                {
                    return Unauthorized();
                }

                var userInfo = await _context.UserInfos.FindAsync(userInfoId);
                if (userInfo == null)
                {
                    return NotFound("User not found");
                }

                if (string.IsNullOrEmpty(userInfo.SimplefinToken))
                {
                    return BadRequest("SimpleFIN token not found for user");
                }

                // Exchange the one-time setup token for a permanent URL once, and keep it for later syncs
                if (string.IsNullOrEmpty(userInfo.SimplefinAccessToken))
                {
                    // The exchanged access URL is saved at once, before any fetch. If the fetch
                    // below then fails, later syncs still skip the exchange and reuse the stored
                    // URL.
                    userInfo.SimplefinAccessToken = await _simplefinService.ExchangeSetupToken(userInfo.SimplefinToken);
                    await _context.SaveChangesAsync();
                }
                var accessUrl = userInfo.SimplefinAccessToken;

                // Get transactions, less those an earlier sync imported (each stored one stands for one fetched)
                var imported = (await _context.AccTrans.Where(t => t.UserInfoId == userInfoId)
                    .Select(t => new { t.AccountNumber, t.PostedDate, t.Amount, t.Description }).ToListAsync())
                    .GroupBy(t => t).ToDictionary(g => g.Key, g => g.Count());
                // The fetched set is treated as a multiset against the stored rows. For example,
                // two stored rows with the same account, date, amount and description cancel the
                // first two matching fetched rows, and a third match is added as new.
                var transactions = new List<AccTrans>();
                foreach (var fetched in await _simplefinService.GetTransactions(accessUrl))
                {
                    var key = new { fetched.AccountNumber, fetched.PostedDate, fetched.Amount, fetched.Description };
                    // Each match uses up one stored copy. This way genuinely repeated transactions
                    // are not collapsed into one, and already imported ones are not inserted
                    // twice.
                    if (imported.TryGetValue(key, out var count) && count > 0)
                    {
                        imported[key] = count - 1;
                    }
                    else
                    {
                        transactions.Add(fetched);
                    }
                }

                // Set the user ID for each transaction
                foreach (var transaction in transactions)
                {
                    // Links each new row to the user, which the per-user filters in the read
                    // endpoints rely on.
                    transaction.UserInfoId = userInfoId;
                }

                // Save transactions to database
                await _context.AccTrans.AddRangeAsync(transactions);
                // All new rows are written in a single save. When nothing is new, nothing is
                // inserted.
                await _context.SaveChangesAsync();

                // The count covers only newly inserted rows, not everything fetched, so a repeat
                // sync with no new data reports 0.
                return Ok($"Successfully synced {transactions.Count} transactions");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error syncing transactions for user {userInfoId}");
                return StatusCode(500, "An error occurred while syncing transactions");
            }
        }

        [HttpGet("transactions/{userInfoId}")]
        public async Task<IActionResult> GetTransactions(int userInfoId, [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null)
        {
            try
            {
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != userInfoId.ToString())
                {
                    return Unauthorized();
                }

                // The query is composed lazily. The optional date filters are added to it and run
                // in the database at ToListAsync.
                var query = _context.AccTrans.Where(t => t.UserInfoId == userInfoId);

                if (fromDate.HasValue)
                {
                    // Both bounds are inclusive. A fromDate later than toDate yields an empty
                    // list.
                    query = query.Where(t => t.PostedDate >= fromDate.Value);
                }

                if (toDate.HasValue)
                {
                    // The comparison includes the time, so a toDate at midnight excludes rows
                    // posted later that same day.
                    query = query.Where(t => t.PostedDate <= toDate.Value);
                }

                // Results are returned newest first.
                var transactions = await query
                    .OrderByDescending(t => t.PostedDate)
                    .ToListAsync();

                return Ok(transactions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving transactions for user {userInfoId}");
                return StatusCode(500, "An error occurred while retrieving transactions");
            }
        }

        [HttpGet("accounts/{userInfoId}")]
        public async Task<IActionResult> GetAccounts(int userInfoId)
        {
            try
            {
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != userInfoId.ToString())
                {
                    return Unauthorized();
                }

                // Distinct applies to the number and name pair. An account number stored under two
                // different names appears twice.
                var accounts = await _context.AccTrans
                    .Where(t => t.UserInfoId == userInfoId)
                    .Select(t => new { t.AccountNumber, t.AccountName })
                    .Distinct()
                    .ToListAsync();

                return Ok(accounts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving accounts for user {userInfoId}");
                return StatusCode(500, "An error occurred while retrieving accounts");
            }
        }

        [HttpGet("summary/{userInfoId}")]
        public async Task<IActionResult> GetAccountSummary(int userInfoId)
        {
            try
            {
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != userInfoId.ToString())
                {
                    return Unauthorized();
                }

                // Groups exist only for accounts that have rows. TotalAmount sums the stored
                // signed amounts, and LastTransaction is the latest posted date in each group.
                var summary = await _context.AccTrans
                    .Where(t => t.UserInfoId == userInfoId)
                    .GroupBy(t => new { t.AccountNumber, t.AccountName })
                    .Select(g => new
                    {
                        g.Key.AccountNumber,
                        g.Key.AccountName,
                        TotalTransactions = g.Count(),
                        TotalAmount = g.Sum(t => t.Amount),
                        LastTransaction = g.Max(t => t.PostedDate)
                    })
                    .ToListAsync();

                return Ok(summary);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving account summary for user {userInfoId}");
                return StatusCode(500, "An error occurred while retrieving account summary");
            }
        }
    }
}
