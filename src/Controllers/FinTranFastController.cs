/*
 * Serves HTTP endpoints for monthly quick-entry rows, each carrying ten decimal amounts for one
 * portfolio, account, category, month and year, and turns those rows into dated transaction rows.
 * Reading, saving, deleting and the balance and impact figures go straight to SQL Server stored
 * procedures, each over a fresh SqlConnection built from the EF context's connection string.
 * Conversion works through the EF context itself. ConvertToFinTran loads the month's quick-entry
 * rows and passes each one to ConvertFinTranFastDifferential, which compares its ten amounts with
 * the transactions already linked to it, inserts, updates or deletes to match, and saves once per
 * row. Every action catches its own exceptions, logs them and answers 500 with a fixed message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using System.Data;
using Microsoft.Data.SqlClient;

namespace portBE.Controllers
{
    /// <summary>
    /// Routes resolve under api/FinTranFast, since [controller] takes the class name minus the
    /// Controller suffix. ApiController makes the framework answer 400, before the action runs, on
    /// a body that fails model binding.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class FinTranFastController : ControllerBase
    {
        /// <summary>
        /// Request-scoped EF context. It supplies the connection string for the raw ADO.NET calls
        /// and tracks entities during conversion, so changes staged in one conversion step stay
        /// pending until they are saved or cleared.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Used for error logging on every endpoint and for step-by-step conversion traces marked
        /// with bracketed tags.
        /// </summary>
        private readonly ILogger<FinTranFastController> _logger;

        /// <summary>
        /// Both dependencies come from dependency injection, and the controller holds no other
        /// state, so each request works only through the context it was given.
        /// </summary>
        public FinTranFastController(ApplicationDbContext context, ILogger<FinTranFastController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Returns the quick-entry rows for one portfolio, account and month as read by the
        /// procedure. A month with no rows yields 200 and an empty list rather than 404.
        /// </summary>
        [HttpGet("filter/{portfolioId}/{accountId}/{month}/{year}")]
        public async Task<ActionResult<IEnumerable<FinTranFast>>> GetFinTranFastByFilter(int portfolioId, int accountId, int month, int year)
        {
            var finTranFasts = new List<FinTranFast>();

            try
            {
                // Each call opens its own connection outside EF's, so these reads neither see nor
                // disturb changes pending in the context's change tracker.
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    // CommandType.StoredProcedure makes the text a procedure name, and the values
                    // travel as parameters rather than being joined into SQL text.
                    using var command = new SqlCommand("FinTranFastSelectByFilter", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    // Parameter types are inferred from the int values, so all four go as SQL int.
                    command.Parameters.Add(new SqlParameter("@PortfolioId", portfolioId));
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    command.Parameters.Add(new SqlParameter("@EntryMonth", month));
                    command.Parameters.Add(new SqlParameter("@EntryYear", year));

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Columns are read by name through the System.Data reader extensions. All
                        // but the two descriptions are read without a null check, so a NULL in any
                        // of them throws and the request ends in a 500, while a NULL description
                        // simply becomes C# null.
                        var finTranFast = new FinTranFast
                        {
                            Id = reader.GetInt32("Id"),
                            PortfolioId = reader.GetInt32("PortfolioId"),
                            AccountId = reader.GetInt32("AccountId"),
                            FinCatgId = reader.GetInt32("FinCatgId"),
                            EntryMonth = reader.GetInt32("EntryMonth"),
                            EntryYear = reader.GetInt32("EntryYear"),
                            Data01 = reader.GetDecimal("Data01"),
                            Data02 = reader.GetDecimal("Data02"),
                            Data03 = reader.GetDecimal("Data03"),
                            Data04 = reader.GetDecimal("Data04"),
                            Data05 = reader.GetDecimal("Data05"),
                            Data06 = reader.GetDecimal("Data06"),
                            Data07 = reader.GetDecimal("Data07"),
                            Data08 = reader.GetDecimal("Data08"),
                            Data09 = reader.GetDecimal("Data09"),
                            Data10 = reader.GetDecimal("Data10"),
                            CreatedAt = reader.GetDateTime("CreatedAt"),
                            UpdatedAt = reader.GetDateTime("UpdatedAt"),
                            FinCatgDescription = reader.IsDBNull("FinCatgDescription") ? null : reader.GetString("FinCatgDescription"),
                            AccountDescription = reader.IsDBNull("AccountDescription") ? null : reader.GetString("AccountDescription")
                        };
                        // The list holds one object per result row, in the order the procedure
                        // returns them.
                        finTranFasts.Add(finTranFast);
                    }
                }

                // The reader and command are disposed at the end of the using block, before the
                // connection. The list is complete only once ReadAsync has returned false.
                return Ok(finTranFasts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving FinTranFast data for Portfolio {PortfolioId}, Account {AccountId}, Month {Month}, Year {Year}", portfolioId, accountId, month, year);
                return StatusCode(500, "An error occurred while retrieving data");
            }
        }

        /// <summary>
        /// The request's Id is not among the parameters. The procedure receives only the key
        /// columns and the ten amounts, and the Id in the response comes from its result.
        /// </summary>
        [HttpPost("upsert")]
        public async Task<ActionResult<FinTranFast>> UpsertFinTranFast(FinTranFast finTranFast)
        {
            try
            {
                // The UTC stamp is set on the object before the call and is what the response
                // carries; it is not one of the parameters sent to the procedure.
                finTranFast.UpdatedAt = DateTime.UtcNow;

                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using var command = new SqlCommand("FinTranFastUpsert", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@PortfolioId", finTranFast.PortfolioId));
                    command.Parameters.Add(new SqlParameter("@AccountId", finTranFast.AccountId));
                    command.Parameters.Add(new SqlParameter("@FinCatgId", finTranFast.FinCatgId));
                    command.Parameters.Add(new SqlParameter("@EntryMonth", finTranFast.EntryMonth));
                    command.Parameters.Add(new SqlParameter("@EntryYear", finTranFast.EntryYear));
                    command.Parameters.Add(new SqlParameter("@Data01", finTranFast.Data01));
                    command.Parameters.Add(new SqlParameter("@Data02", finTranFast.Data02));
                    command.Parameters.Add(new SqlParameter("@Data03", finTranFast.Data03));
                    command.Parameters.Add(new SqlParameter("@Data04", finTranFast.Data04));
                    command.Parameters.Add(new SqlParameter("@Data05", finTranFast.Data05));
                    command.Parameters.Add(new SqlParameter("@Data06", finTranFast.Data06));
                    command.Parameters.Add(new SqlParameter("@Data07", finTranFast.Data07));
                    command.Parameters.Add(new SqlParameter("@Data08", finTranFast.Data08));
                    command.Parameters.Add(new SqlParameter("@Data09", finTranFast.Data09));
                    command.Parameters.Add(new SqlParameter("@Data10", finTranFast.Data10));

                    // ExecuteScalarAsync returns the first column of the first row.
                    // Convert.ToInt32 turns a null result into 0 and throws on DBNull, which the
                    // catch turns into a 500.
                    var result = await command.ExecuteScalarAsync();
                    finTranFast.Id = Convert.ToInt32(result);
                }

                // The response echoes the posted object with the new Id and UpdatedAt filled in;
                // CreatedAt keeps whatever the client posted.
                return Ok(finTranFast);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error upserting FinTranFast data");
                return StatusCode(500, "An error occurred while saving data");
            }
        }

        /// <summary>
        /// Converts every quick-entry row of the given portfolio, account, month and year into
        /// transactions and answers with totals.
        /// </summary>
        [HttpPost("convert/{portfolioId}/{accountId}/{month}/{year}")]
        public async Task<ActionResult<object>> ConvertToFinTran(int portfolioId, int accountId, int month, int year, [FromBody] bool deleteAfterConvert = true)
        {
            try
            {
                // First, get the FinTranFast entries
                var finTranFastEntries = await _context.Set<FinTranFast>()
                    .Where(f => f.PortfolioId == portfolioId && f.AccountId == accountId && 
                               f.EntryMonth == month && f.EntryYear == year)
                    .ToListAsync();

                // The entries come from the EF context and stay tracked. If nothing matches, the
                // method ends here with 200 and a count of zero rather than an error.
                if (!finTranFastEntries.Any())
                {
                    return Ok(new { RecordsConverted = 0, Message = "No FinTranFast data found for the specified criteria" });
                }

                _logger.LogInformation("[CONVERT] Processing {Count} FinTranFast entries for Portfolio={Portfolio}, Account={Account}, Month={Month}, Year={Year}", 
                    finTranFastEntries.Count, portfolioId, accountId, month, year);

                // Running totals across all entries. A failed entry adds only to totalFailed, so
                // its partial counts never reach these sums.
                int totalInserted = 0;
                int totalUpdated = 0;
                int totalDeleted = 0;
                int totalFailed = 0;
                var allCreatedFinTrans = new List<FinTran>();

                // Process each FinTranFast entry individually using differential approach
                foreach (var finTranFastEntry in finTranFastEntries)
                {
                    // Entries run one after another on the same context, and each saves its own
                    // changes, so a later failure does not undo entries already saved.
                    var result = await ConvertFinTranFastDifferential(portfolioId, accountId, finTranFastEntry, month, year);
                    
                    // A failure is logged and skipped, and the loop goes on with the next entry.
                    // The response stays 200, with the failure count reported in Message and
                    // Details.
                    if (!result.Success)
                    {
                        _logger.LogError("[CONVERT ERROR] Failed to convert FinTranFastId={Id}: {Message}", 
                            finTranFastEntry.Id, result.Message);
                        totalFailed++;
                        continue;
                    }

                    totalInserted += result.InsertedCount;
                    totalUpdated += result.UpdatedCount;
                    totalDeleted += result.DeletedCount;
                    allCreatedFinTrans.AddRange(result.CreatedFinTrans);

                    _logger.LogInformation("[CONVERT] FinTranFastId={Id}: {Summary}", 
                        finTranFastEntry.Id, result.Summary);
                }

                _logger.LogInformation("[CONVERT TOTAL] Inserted: {Inserted}, Updated: {Updated}, Deleted: {Deleted}, Total: {TotalProcessed}",
                    totalInserted, totalUpdated, totalDeleted, totalInserted + totalUpdated + totalDeleted);

                // RecordsConverted counts changes, not entries. For example, 3 inserts, 1 update
                // and 2 deletes give 6 even if only one entry was processed, while an entry whose
                // amounts already match its transactions adds 0.
                return Ok(new { 
                    RecordsConverted = totalInserted + totalUpdated + totalDeleted,
                    Message = totalFailed == 0 ? $"Conversion completed successfully" : $"Conversion failed for {totalFailed} of {finTranFastEntries.Count} entries",
                    Details = new
                    {
                        Inserted = totalInserted,
                        Updated = totalUpdated,
                        Deleted = totalDeleted,
                        Failed = totalFailed,
                        FinTranFastRecordsProcessed = finTranFastEntries.Count
                    }
                });
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside the per-entry helper land here, such as a failure
                // loading the entries, because the helper catches its own.
                _logger.LogError(ex, "Error converting FinTranFast to FinTran for Portfolio {PortfolioId}, Account {AccountId}, Month {Month}, Year {Year}", 
                    portfolioId, accountId, month, year);
                return StatusCode(500, "An error occurred while converting data");
            }
        }

        /// <summary>
        /// Makes one entry's transactions match its ten amounts. Field N maps to day N of the
        /// month; for each day, a non-zero amount inserts or updates the transaction and a zero
        /// amount deletes it. Errors are reported through the returned result object rather than
        /// thrown.
        /// </summary>
        private async Task<FinTranFastConversionResult> ConvertFinTranFastDifferential(int portfolioId, int accountId, FinTranFast finTranFast, int month, int year)
        {
            // The result is filled in as changes are staged, and every return path sets Success
            // explicitly.
            var result = new FinTranFastConversionResult { FinTranFastId = finTranFast.Id };

            try
            {
                _logger.LogInformation("[CONVERSION START] FinTranFastId={Id}, Portfolio={Portfolio}, Account={Account}, Month={Month}, Year={Year}", 
                    finTranFast.Id, portfolioId, accountId, month, year);

                // First, get existing FinTran records linked to this FinTranFast
                var existingFinTrans = await _context.Set<FinTran>()
                    .Where(ft => ft.FinTranFastId == finTranFast.Id && 
                                ft.TranDate.Year == year && 
                                ft.TranDate.Month == month)
                    .ToListAsync();

                // The existing list holds only transactions linked to this entry and dated in the
                // same month and year, so rows of other months or other entries are never touched
                // here.
                _logger.LogInformation("[EXISTING RECORDS] Found {Count} existing FinTran records", existingFinTrans.Count);

                // Data fields mapping
                var dataFields = new[]
                {
                    new { FieldNumber = 1, Value = finTranFast.Data01 },
                    new { FieldNumber = 2, Value = finTranFast.Data02 },
                    new { FieldNumber = 3, Value = finTranFast.Data03 },
                    new { FieldNumber = 4, Value = finTranFast.Data04 },
                    new { FieldNumber = 5, Value = finTranFast.Data05 },
                    new { FieldNumber = 6, Value = finTranFast.Data06 },
                    new { FieldNumber = 7, Value = finTranFast.Data07 },
                    new { FieldNumber = 8, Value = finTranFast.Data08 },
                    new { FieldNumber = 9, Value = finTranFast.Data09 },
                    new { FieldNumber = 10, Value = finTranFast.Data10 }
                };

                _logger.LogInformation("[DATA FIELDS] Processing {Count} fields", dataFields.Length);

                // Get FinCatg details
                var finCatg = await _context.Set<FinCatg>()
                    .FirstOrDefaultAsync(fc => fc.Id == finTranFast.FinCatgId);

                // A missing category or account aborts before anything is staged, so nothing is
                // saved for this entry.
                if (finCatg == null)
                {
                    result.Success = false;
                    result.Message = $"FinCatg with ID {finTranFast.FinCatgId} not found";
                    _logger.LogError("[ERROR] " + result.Message);
                    return result;
                }

                _logger.LogInformation("[FINCATG] Found: {Description}, FinTranTypeId={TypeId}", 
                    finCatg.Description, finCatg.FinTranTypeId);

                // Get Account details
                var account = await _context.Set<Account>()
                    .FirstOrDefaultAsync(a => a.Id == accountId);

                if (account == null)
                {
                    result.Success = false;
                    result.Message = $"Account with ID {accountId} not found";
                    _logger.LogError("[ERROR] " + result.Message);
                    return result;
                }

                _logger.LogInformation("[ACCOUNT] Found: {Description}", account.Description);

                // Get FinTranType if specified
                FinTranType? finTranType = finCatg.FinTranTypeId.HasValue ? 
                    await _context.Set<FinTranType>().FirstOrDefaultAsync(ft => ft.Id == finCatg.FinTranTypeId) : null;

                // Process each data field
                foreach (var dataField in dataFields)
                {
                    // Worked case: with Data03 = 50 and a linked transaction of 40 on day 3, the
                    // amount and description are rewritten to 50. With Data05 = 0 and a
                    // transaction on day 5, that transaction is removed. With Data07 = 12 and no
                    // transaction on day 7, a new one is added.
                    var amount = dataField.Value;
                    // Only days 1 to 10 are produced. Every month has at least 28 days, so the cap
                    // never lowers the field number here: Data10 for February 2024 lands on
                    // 2024-02-10.
                    var day = Math.Min(dataField.FieldNumber, DateTime.DaysInMonth(year, month));
                    var tranDate = new DateTime(year, month, day);

                    // Find existing FinTran for this date
                    var existingFinTran = existingFinTrans.FirstOrDefault(ft => ft.TranDate.Date == tranDate.Date);

                    // Only the first linked transaction on that date is matched; any further ones
                    // on the same date are left as they are.
                    if (amount != 0)
                    {
                        // A new transaction takes its date from the loop and its category and
                        // amount from the entry; a category with no FinTranTypeId gives 0.
                        if (existingFinTran == null)
                        {
                            // INSERT: Create new FinTran
                            var newFinTran = new FinTran
                            {
                                PortfolioId = portfolioId,
                                AccountId = accountId,
                                TranDate = tranDate,
                                Description = $"Fast Entry - {finCatg.Description} (Data {dataField.FieldNumber:D2})",
                                FinTranTypeId = finCatg.FinTranTypeId ?? 0,
                                FinCatgId = finTranFast.FinCatgId,
                                Amount = amount,
                                CreatedAt = DateTime.UtcNow,
                                FinTranFastId = finTranFast.Id
                            };

                            // Add only stages the insert. The row is written when SaveChangesAsync
                            // runs below, and the same instance is kept in CreatedFinTrans.
                            _context.Set<FinTran>().Add(newFinTran);
                            result.InsertedCount++;
                            result.CreatedFinTrans.Add(newFinTran);

                            _logger.LogInformation("[INSERT] FinTran for FinTranFast {FinTranFastId}, Field {Field}, Amount {Amount}, Date {Date}", 
                                finTranFast.Id, dataField.FieldNumber, amount, tranDate.ToString("yyyy-MM-dd"));
                        }
                        else if (existingFinTran.Amount != amount)
                        {
                            // UPDATE: Amount changed
                            existingFinTran.Amount = amount;
                            // The description is rewritten only together with a changed amount. An
                            // equal amount skips this branch and is not counted as an update.
                            existingFinTran.Description = $"Fast Entry - {finCatg.Description} (Data {dataField.FieldNumber:D2})";
                            
                            // The entity is already tracked from the query above. Update marks all
                            // its properties as modified, so the save writes every column of the
                            // row.
                            _context.Set<FinTran>().Update(existingFinTran);
                            result.UpdatedCount++;
                            result.UpdatedFinTrans.Add(existingFinTran);

                            _logger.LogInformation("[UPDATE] FinTran {Id} for FinTranFast {FinTranFastId}, Field {Field}, New Amount {Amount}", 
                                existingFinTran.Id, finTranFast.Id, dataField.FieldNumber, amount);
                        }
                    }
                    else if (existingFinTran != null)
                    {
                        // DELETE: Amount is now zero, remove existing record
                        _context.Set<FinTran>().Remove(existingFinTran);
                        // A zero amount with no transaction on that date falls through both
                        // branches and does nothing.
                        result.DeletedCount++;
                        result.DeletedFinTranIds.Add(existingFinTran.Id);

                        _logger.LogInformation("[DELETE] FinTran {Id} for FinTranFast {FinTranFastId}, Field {Field}", 
                            existingFinTran.Id, finTranFast.Id, dataField.FieldNumber);
                    }
                }

                // Save all changes
                _logger.LogInformation("[PRE-SAVE] InsertedCount={Inserted}, UpdatedCount={Updated}, DeletedCount={Deleted}",
                    result.InsertedCount, result.UpdatedCount, result.DeletedCount);

                // One save per entry commits its inserts, updates and deletes together. The
                // returned count is the number of rows EF wrote, and it includes any other changes
                // pending in the shared context.
                var totalChanges = await _context.SaveChangesAsync();
                
                _logger.LogInformation("[SAVE RESULT] SaveChangesAsync returned: {Total} changes", totalChanges);
                
                // Success is set only after the save returns, so a save error goes to the catch
                // with the staged counts still in the result but Success false.
                result.Message = "Conversion completed: " + result.Summary;
                
                result.Success = true;
                _logger.LogInformation("[CONVERSION SUCCESS] " + result.Summary);
            }
            catch (Exception ex)
            {
                // An exception from any step, including the save, ends up here.
                _logger.LogError(ex, "Error in differential FinTranFast conversion for FinTranFastId {Id}", finTranFast.Id);
                result.Success = false;
                result.Message = "Error during conversion: " + ex.Message;
                // Drop this entry's unsaved changes, so the next entry's save does not retry them
                _context.ChangeTracker.Clear();
            }

            // The caller checks Success first and adds the counts to its totals only when it is
            // true.
            return result;
        }

        /// <summary>
        /// Returns the opening balance as of the first day of the month, as computed by the
        /// database procedure.
        /// </summary>
        [HttpGet("balance/opening/{accountId}/{month}/{year}")]
        public async Task<ActionResult<decimal>> GetOpeningBalance(int accountId, int month, int year)
        {
            try
            {
                // A month outside 1 to 12 or an invalid year makes the DateTime constructor throw,
                // which becomes a 500 rather than a 400.
                var date = new DateTime(year, month, 1);

                // Use the stored procedure for accurate opening balance
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using var command = new SqlCommand("fintranGetOpenBal", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    command.Parameters.Add(new SqlParameter("@StartDate", date));

                    var result = await command.ExecuteScalarAsync();
                    // A DBNull result gives 0. A null result from an empty result set also gives
                    // 0, because Convert.ToDecimal(null) returns 0.
                    return Ok(result != DBNull.Value ? Convert.ToDecimal(result) : 0);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting opening balance for Account {AccountId}, Month {Month}, Year {Year}", accountId, month, year);
                return StatusCode(500, "An error occurred while retrieving opening balance");
            }
        }

        /// <summary>
        /// Returns the closing balance as of the last day of the month, using the same null
        /// handling as the opening balance.
        /// </summary>
        [HttpGet("balance/closing/{accountId}/{month}/{year}")]
        public async Task<ActionResult<decimal>> GetClosingBalance(int accountId, int month, int year)
        {
            try
            {
                // DaysInMonth accounts for leap years: month 2 of 2024 gives 29, so the date is
                // 2024-02-29, while 2023 gives 2023-02-28.
                var date = new DateTime(year, month, DateTime.DaysInMonth(year, month));

                // Use the stored procedure for accurate closing balance
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using var command = new SqlCommand("fintranGetCloseBal", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    command.Parameters.Add(new SqlParameter("@EndDate", date));

                    var result = await command.ExecuteScalarAsync();
                    return Ok(result != DBNull.Value ? Convert.ToDecimal(result) : 0);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting closing balance for Account {AccountId}, Month {Month}, Year {Year}", accountId, month, year);
                return StatusCode(500, "An error occurred while retrieving closing balance");
            }
        }

        /// <summary>
        /// Reads four named impact figures for one account and month from the procedure's first
        /// row.
        /// </summary>
        [HttpGet("impacts/{accountId}/{month}/{year}")]
        public async Task<ActionResult<object>> GetTransactionImpacts(int accountId, int month, int year)
        {
            try
            {
                // Use the stored procedure for accurate transaction impacts
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using var command = new SqlCommand("FinTranFastGetTransactionImpacts", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    command.Parameters.Add(new SqlParameter("@EntryMonth", month));
                    command.Parameters.Add(new SqlParameter("@EntryYear", year));

                    using var reader = await command.ExecuteReaderAsync();
                    // Only the first row is read, and any later rows are ignored. A NULL in any of
                    // the four columns throws and turns into a 500.
                    if (await reader.ReadAsync())
                    {
                        return Ok(new
                        {
                            SecurityTranImpact = reader.GetDecimal("SecurityTranImpact"),
                            RecurringTranImpact = reader.GetDecimal("RecurringTranImpact"),
                            OtherTranImpact = reader.GetDecimal("OtherTranImpact"),
                            TotalOtherTransactionsImpact = reader.GetDecimal("TotalOtherTransactionsImpact")
                        });
                    }
                    else
                    {
                        // When there is no row at all, the fields are zero, so clients get the
                        // same four fields in either case.
                        return Ok(new
                        {
                            SecurityTranImpact = 0m,
                            RecurringTranImpact = 0m,
                            OtherTranImpact = 0m,
                            TotalOtherTransactionsImpact = 0m
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting transaction impacts for Account {AccountId}, Month {Month}, Year {Year}", accountId, month, year);
                return StatusCode(500, "An error occurred while retrieving transaction impacts");
            }
        }

        /// <summary>
        /// Deletes one quick-entry row by Id through the procedure.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> DeleteFinTranFast(int id)
        {
            try
            {
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using var command = new SqlCommand("FinTranFastDelete", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@Id", id));

                    var rowsAffected = await command.ExecuteNonQueryAsync();
                    // The count comes from the row counts the procedure reports. Zero, or -1 when
                    // the procedure reports none, gives 404.
                    if (rowsAffected > 0)
                    {
                        return Ok(new { Message = "Record deleted successfully" });
                    }
                    else
                    {
                        return NotFound();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting FinTranFast with id {Id}", id);
                return StatusCode(500, "An error occurred while deleting the record");
            }
        }

    }
}
