/*
 * Serves HTTP endpoints for per-security, per-year dividend rows that each carry twelve monthly
 * amounts for an account: reading them, listing the securities the account does or does not hold,
 * saving them and deleting one. Dividend rows are read and written through stored procedures on a
 * raw SqlConnection built from the EF context's connection string, while security lookups and the
 * ledger sync use the EF context directly. After a save, the private sync step mirrors each
 * positive monthly amount into a FinTran dated the 15th of that month, and updates or removes it
 * as amounts change. The save endpoint then re-reads the rows to build its reply. Every endpoint
 * logs failures and answers 400 with the exception message.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers;

/// <summary>
/// The controller token makes the base route api/DividendTran, and each action appends its own
/// segment.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class DividendTranController : ControllerBase
{
    /// <summary>
    /// Used both for LINQ queries and as the source of the connection string for the ADO.NET
    /// commands below.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<DividendTranController> _logger;

    public DividendTranController(
        ApplicationDbContext context,
        ILogger<DividendTranController> logger
    )
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns every row the stored procedure yields for the account and year. SaveDividendData
    /// also calls this directly and reads its Value, so its return shape matters there too.
    /// </summary>
    [HttpGet("account/{accountId}/year/{year}")]
    public async Task<ActionResult<DividendTranDTO[]>> GetDividendTransByAccountYear(
        int accountId,
        int year
    )
    {
        var dividends = new List<DividendTranDTO>();
        try
        {
            // A separate connection means these reads do not share the context's connection, so
            // they see only committed data, not changes the context is still tracking.
            using (
                var connection = new SqlConnection(_context.Database.GetConnectionString())
            )
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand("usp_SelectDividendTransByAccountYear", connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    command.Parameters.Add(new SqlParameter("@Year", year));

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Only Symbol and SecurityName are null-checked; a NULL in any other
                            // column makes the typed getter throw, which lands in the catch and
                            // yields 400.
                            var dividend = new DividendTranDTO
                            {
                                id = reader.GetInt32("Id"),
                                portfolioId = reader.GetInt32("PortfolioId"),
                                accountId = reader.GetInt32("AccountId"),
                                securityId = reader.GetInt32("SecurityId"),
                                symbol = reader.IsDBNull("Symbol") ? null : reader.GetString("Symbol"),
                                securityName = reader.IsDBNull("SecurityName") ? null : reader.GetString("SecurityName"),
                                year = reader.GetInt32("Year"),
                                month01 = reader.GetDecimal("Month01"),
                                month02 = reader.GetDecimal("Month02"),
                                month03 = reader.GetDecimal("Month03"),
                                month04 = reader.GetDecimal("Month04"),
                                month05 = reader.GetDecimal("Month05"),
                                month06 = reader.GetDecimal("Month06"),
                                month07 = reader.GetDecimal("Month07"),
                                month08 = reader.GetDecimal("Month08"),
                                month09 = reader.GetDecimal("Month09"),
                                month10 = reader.GetDecimal("Month10"),
                                month11 = reader.GetDecimal("Month11"),
                                month12 = reader.GetDecimal("Month12"),
                                createdAt = reader.GetDateTime("CreatedAt"),
                                updatedAt = reader.GetDateTime("UpdatedAt"),
                            };

                            dividends.Add(dividend);
                        }
                    }
                }
            }

            // Sorting runs in memory after the reader closes. The default string comparer puts
            // rows with a null symbol first.
            return dividends.OrderBy(d => d.symbol).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error retrieving dividend transactions for account {accountId} and year {year}",
                accountId,
                year
            );
            return BadRequest(
                new { message = "Error retrieving dividend transactions", error = ex.Message }
            );
        }
    }

    /// <summary>
    /// Runs two queries. The first collects the distinct ids of securities with a positive position
    /// quantity in this account, and the second loads those securities ordered by symbol.
    /// </summary>
    [HttpGet("account/{accountId}/held-securities/{year}")]
    public async Task<ActionResult<SecurityDTO[]>> GetHeldSecurities(int accountId, int year)
    {
        try
        {
            var heldSecurityIds = await _context
                .Positions.Where(p => p.AccountId == accountId && p.Quantity > 0)
                .Select(p => p.SecurityId)
                .Distinct()
                .ToListAsync();

            // Contains over the in-memory id list is sent to SQL as an IN filter; an empty list
            // returns an empty array rather than an error.
            var securities = await _context
                .Securities.Where(s => heldSecurityIds.Contains(s.Id))
                .Select(s => new SecurityDTO 
                {
                    id = s.Id,
                    symbol = s.Symbol,
                    name = s.Description
                })
                .OrderBy(s => s.symbol)
                .ToListAsync();

            // The security Description is exposed to callers as name.
            return securities.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error retrieving held securities for account {accountId}",
                accountId
            );
            return BadRequest(
                new { message = "Error retrieving held securities", error = ex.Message }
            );
        }
    }

    /// <summary>
    /// The complement of GetHeldSecurities: a security counts as available when the account has no
    /// position in it with quantity above zero, so a zero-quantity position still leaves it
    /// available.
    /// </summary>
    [HttpGet("account/{accountId}/available-securities")]
    public async Task<ActionResult<SecurityDTO[]>> GetAvailableSecurities(int accountId)
    {
        try
        {
            var heldSecurityIds = await _context
                .Positions.Where(p => p.AccountId == accountId && p.Quantity > 0)
                .Select(p => p.SecurityId)
                .Distinct()
                .ToListAsync();

            // With no held ids the negated filter matches every security, so an account with no
            // positions gets the full list.
            var securities = await _context
                .Securities.Where(s => !heldSecurityIds.Contains(s.Id))
                .Select(s => new SecurityDTO 
                {
                    id = s.Id,
                    symbol = s.Symbol,
                    name = s.Description
                })
                .OrderBy(s => s.symbol)
                .ToListAsync();

            return securities.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error retrieving available securities for account {accountId}",
                accountId
            );
            return BadRequest(
                new { message = "Error retrieving available securities", error = ex.Message }
            );
        }
    }

    /// <summary>
    /// Saves each posted row with its own stored procedure call on one shared connection, then
    /// syncs the ledger and returns one re-read row. The rows are not wrapped in a transaction, so
    /// a failure partway leaves the earlier rows saved and skips the sync.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<DividendTranDTO>> SaveDividendData(
        [FromBody] DividendTranDTO[] dividendData
    )
    {
        // An empty array is rejected before any database work.
        if (!dividendData.Any())
        {
            return BadRequest(new { message = "No dividend data provided" });
        }

        try
        {
            // Account and year for the sync and the re-read come only from the first element. Rows
            // posted for another account or year are still saved by the procedure, but they are
            // neither synced nor returned here.
            var first = dividendData.First();
            int accountId = first.accountId;
            int year = first.year;

            using (
                var connection = new SqlConnection(_context.Database.GetConnectionString())
            )
            {
                await connection.OpenAsync();

                foreach (var dividend in dividendData)
                {
                    // A fresh command is built for each row because each row needs its own
                    // parameter set.
                    using (var command = new SqlCommand("usp_InsertUpdateDividendTran", connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@PortfolioId", dividend.portfolioId));
                        command.Parameters.Add(new SqlParameter("@AccountId", dividend.accountId));
                        command.Parameters.Add(new SqlParameter("@SecurityId", dividend.securityId));
                        command.Parameters.Add(new SqlParameter("@Year", dividend.year));
                        command.Parameters.Add(new SqlParameter("@Month01", dividend.month01));
                        command.Parameters.Add(new SqlParameter("@Month02", dividend.month02));
                        command.Parameters.Add(new SqlParameter("@Month03", dividend.month03));
                        command.Parameters.Add(new SqlParameter("@Month04", dividend.month04));
                        command.Parameters.Add(new SqlParameter("@Month05", dividend.month05));
                        command.Parameters.Add(new SqlParameter("@Month06", dividend.month06));
                        command.Parameters.Add(new SqlParameter("@Month07", dividend.month07));
                        command.Parameters.Add(new SqlParameter("@Month08", dividend.month08));
                        command.Parameters.Add(new SqlParameter("@Month09", dividend.month09));
                        command.Parameters.Add(new SqlParameter("@Month10", dividend.month10));
                        command.Parameters.Add(new SqlParameter("@Month11", dividend.month11));
                        command.Parameters.Add(new SqlParameter("@Month12", dividend.month12));
                        // Declared as an output parameter for the procedure to fill.
                        command.Parameters.Add(new SqlParameter("@Id", System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output });

                        await command.ExecuteNonQueryAsync();
                    }
                }
            }

            // Integrate with FinTran records
            await ConvertDividendTranToFinTran(accountId, year);

            // Return the saved dividend data (the first row sent)
            var result = await GetDividendTransByAccountYear(accountId, year);
            // Value is set only when the read returned an array. If it returned BadRequest, Value
            // is null and an empty DTO is sent. For example, posting rows for securities 5 and 9
            // returns the re-read row for security 5.
            return result.Value?.FirstOrDefault(d => d.securityId == first.securityId) ?? new DividendTranDTO();
        }
        catch (Exception ex)
        {
            // Errors from the FinTran sync also reach this handler, because the sync rethrows. By
            // then the dividend rows are already stored.
            _logger.LogError(ex, "Error saving dividend data");
            return BadRequest(new { message = "Error saving dividend data", error = ex.Message });
        }
    }

    /// <summary>
    /// Calls the delete procedure and answers 204 whether or not a row matched, since the affected
    /// count is not checked. No FinTran sync runs here, unlike the save path.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteDividendTran(int id)
    {
        try
        {
            using (
                var connection = new SqlConnection(_context.Database.GetConnectionString())
            )
            {
                await connection.OpenAsync();

                using (var command = new SqlCommand("usp_DeleteDividendTran", connection))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@Id", id));

                    await command.ExecuteNonQueryAsync();
                }
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting dividend transaction {id}", id);
            return BadRequest(
                new { message = "Error deleting dividend transaction", error = ex.Message }
            );
        }
    }

    /// <summary>
    /// Brings FinTran rows in line with the stored dividend rows for one account and year. It
    /// ensures a Dividend type and a Dividend category exist, then walks each row's twelve months
    /// and stages inserts, updates and removals. All of this is committed by a single
    /// SaveChangesAsync at the end.
    /// </summary>
    private async Task ConvertDividendTranToFinTran(int accountId, int year)
    {
        try
        {
            // Get dividend transactions for the account and year
            var dividendTrans = await _context.DividendTrans
                .Where(dt => dt.AccountId == accountId && dt.Year == year)
                .ToListAsync();

            // Get or create the dividend finTranType
            var dividendFinTranType = await _context.FinTranTypes
                .FirstOrDefaultAsync(ftt => ftt.Description == "Dividend");

            // The new type is saved at once so its generated Id exists before FinTran rows
            // reference it below.
            if (dividendFinTranType == null)
            {
                _logger.LogWarning("Dividend FinTranType not found. Creating one.");
                dividendFinTranType = new FinTranType
                {
                    Description = "Dividend"
                };
                _context.FinTranTypes.Add(dividendFinTranType);
                await _context.SaveChangesAsync();
            }

            // Get or create the dividend finCatg
            var dividendFinCatg = await _context.FinCatgs
                .FirstOrDefaultAsync(fc => fc.Description == "Dividend");

            // The category is looked up by description alone, so one Dividend category serves
            // every portfolio once it exists.
            if (dividendFinCatg == null)
            {
                _logger.LogWarning("Dividend FinCatg not found. Creating one.");
                // The new category takes the portfolio of the first dividend row, or 1 when the
                // account has no rows for the year.
                var portfolioId = dividendTrans.FirstOrDefault()?.PortfolioId ?? 1;
                dividendFinCatg = new FinCatg
                {
                    Description = "Dividend",
                    PortfolioId = portfolioId,
                    Active = true
                };
                _context.FinCatgs.Add(dividendFinCatg);
                await _context.SaveChangesAsync();
            }

            using (
                var connection = new SqlConnection(_context.Database.GetConnectionString())
            )
            {
                await connection.OpenAsync();

                // Process each dividend transaction
                foreach (var dividend in dividendTrans)
                {
                    // Get the security details
                    var security = await _context.Securities.FindAsync(dividend.SecurityId);
                    // A row whose security cannot be found is skipped entirely, so any FinTrans
                    // already linked to it stay as they are.
                    if (security == null) continue;

                    // Process each month's dividend
                    var monthlyDividends = new[]
                    {
                        (dividend.Month01, 1),
                        (dividend.Month02, 2),
                        (dividend.Month03, 3),
                        (dividend.Month04, 4),
                        (dividend.Month05, 5),
                        (dividend.Month06, 6),
                        (dividend.Month07, 7),
                        (dividend.Month08, 8),
                        (dividend.Month09, 9),
                        (dividend.Month10, 10),
                        (dividend.Month11, 11),
                        (dividend.Month12, 12),
                    };

                    foreach (var (amount, monthNum) in monthlyDividends)
                    {
                        // The 15th exists in every month, so this constructor never throws on the
                        // day; for example, month 2 gives the 15th of February of the given year.
                        var tranDate = new DateTime(year, monthNum, 15);
                        // The description is rebuilt from current security data on every run, but
                        // it is only written when a row is inserted or its amount changes.
                        var description = $"Dividend - {security.Symbol} - {security.Description}";

                        // Check if FinTran exists for this month
                        var existingFinTran = await _context.FinTrans
                            .FirstOrDefaultAsync(ft =>
                                ft.DividendTranId == dividend.Id &&
                                ft.TranDate.Year == year &&
                                ft.TranDate.Month == monthNum
                            );

                        // Outcomes per month: a positive amount with no FinTran inserts one, and a
                        // positive amount that differs from the stored one updates it. An equal
                        // amount changes nothing, zero removes an existing FinTran, and a negative
                        // amount leaves everything untouched.
                        if (amount > 0)
                        {
                            if (existingFinTran == null)
                            {
                                // INSERT new FinTran
                                var newFinTran = new FinTran
                                {
                                    PortfolioId = dividend.PortfolioId,
                                    AccountId = accountId,
                                    TranDate = tranDate,
                                    Description = description,
                                    FinTranTypeId = dividendFinTranType.Id,
                                    FinCatgId = dividendFinCatg.Id,
                                    Amount = amount,
                                    DividendTranId = dividend.Id
                                };
                                _context.FinTrans.Add(newFinTran);
                                _logger.LogInformation(
                                    "Inserted FinTran for DividendTran {dividendId} month {month}",
                                    dividend.Id, monthNum);
                            }
                            else if (existingFinTran.Amount != amount)
                            {
                                // UPDATE existing FinTran
                                existingFinTran.Amount = amount;
                                existingFinTran.Description = description;
                                // Update marks every property of the tracked entity as modified,
                                // so the final save writes the whole row.
                                _context.FinTrans.Update(existingFinTran);
                                _logger.LogInformation(
                                    "Updated FinTran {finTranId} for DividendTran {dividendId} month {month}",
                                    existingFinTran.Id, dividend.Id, monthNum);
                            }
                        }
                        else if (amount == 0 && existingFinTran != null)
                        {
                            // DELETE FinTran if amount is 0
                            _context.FinTrans.Remove(existingFinTran);
                            _logger.LogInformation(
                                "Deleted FinTran {finTranId} for DividendTran {dividendId} month {month}",
                                existingFinTran.Id, dividend.Id, monthNum);
                        }
                    }
                }
            }

            // Save all changes to FinTran
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Successfully converted dividend data to FinTran records for account {accountId} year {year}",
                accountId, year);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting dividend data to FinTran records");
            // Rethrowing lets the caller's catch turn the failure into a 400 response instead of
            // reporting success.
            throw;
        }
    }
}
