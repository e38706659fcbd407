/*
 * An ASP.NET Core API that reads, creates, updates, flags and deletes manual transaction buffer
 * rows by running stored procedures over the EF Core context's own connection instead of EF
 * queries. Each action creates a raw DbCommand on that connection, opens it, executes, and turns
 * rows into models with MapFromReader. Insert and update share their parameter binding through
 * AddInsertUpdateParameters. Create fills a missing FileHash with a SHA-256 of selected fields,
 * answers 409 when CheckDuplicate finds that hash, inserts, and then re-reads the new row through
 * GetById. Every action catches exceptions, logs them and returns a 500.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using portBE.Data;
using portBE.Models;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace portBE.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class ManualTranBufferController : ControllerBase
    {
        /// <summary>
        /// Only its underlying database connection is used; no entity sets are queried anywhere in
        /// this controller.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<ManualTranBufferController> _logger;

        public ManualTranBufferController(ApplicationDbContext context, ILogger<ManualTranBufferController> logger)
        {
            _context = context;
            _logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<ManualTranBuffer>>> GetAll()
        {
            try
            {
                var results = new List<ManualTranBuffer>();

                // The command is disposed by await using, but the connection is not. The
                // connection belongs to the context and stays open for later commands in the same
                // request, such as the GetById call inside Create.
                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC usp_SelectManualTranBufferAll";
                // GetDbConnection hands back the connection without opening it. Executing a
                // command on a closed connection throws, so every action opens it through the
                // context first.
                await _context.Database.OpenConnectionAsync();

                using var reader = await command.ExecuteReaderAsync();
                // An empty table produces an empty list and a 200 response, not a 404.
                while (await reader.ReadAsync())
                {
                    results.Add(MapFromReader(reader));
                }

                return Ok(results);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving ManualTranBuffer records");
                // The exception detail goes only to the log; the client gets a fixed message.
                return StatusCode(500, "Error retrieving manual transaction buffer records");
            }
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<ManualTranBuffer>> GetById(int id)
        {
            try
            {
                ManualTranBuffer? result = null;

                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC usp_SelectManualTranBuffer @Id";
                // The id is bound as a parameter, so it never becomes part of the SQL text.
                command.Parameters.Add(new SqlParameter("@Id", id));
                await _context.Database.OpenConnectionAsync();

                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read. Any further rows the procedure returns are ignored.
                if (await reader.ReadAsync())
                {
                    result = MapFromReader(reader);
                }

                if (result == null)
                    return NotFound($"ManualTranBuffer record with Id {id} not found");

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving ManualTranBuffer record with Id {id}");
                return StatusCode(500, "Error retrieving manual transaction buffer record");
            }
        }

        [HttpPatch("{id}/entered")]
        public async Task<IActionResult> UpdateEntered(int id, [FromBody] bool entered)
        {
            try
            {
                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC usp_UpdateManualTranBufferEntered @Id, @Entered";
                command.Parameters.Add(new SqlParameter("@Id", id));
                command.Parameters.Add(new SqlParameter("@Entered", entered));
                await _context.Database.OpenConnectionAsync();

                // The row count reported by the procedure decides the outcome. Only a count of
                // exactly 0 is treated as a missing id.
                var rowsAffected = await command.ExecuteNonQueryAsync();

                if (rowsAffected == 0)
                    return NotFound($"ManualTranBuffer record with Id {id} not found");

                // The response echoes the request values rather than re-reading the row.
                return Ok(new { Id = id, Entered = entered, Message = "Entered flag updated successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating Entered flag for ManualTranBuffer Id {id}");
                return StatusCode(500, "Error updating entered flag");
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC usp_DeleteManualTranBuffer @Id";
                command.Parameters.Add(new SqlParameter("@Id", id));
                await _context.Database.OpenConnectionAsync();

                // As with UpdateEntered, only a count of exactly 0 becomes a 404.
                var rowsAffected = await command.ExecuteNonQueryAsync();

                if (rowsAffected == 0)
                    return NotFound($"ManualTranBuffer record with Id {id} not found");

                return Ok(new { Id = id, Message = "Record deleted successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting ManualTranBuffer record with Id {id}");
                return StatusCode(500, "Error deleting manual transaction buffer record");
            }
        }

        [HttpPost]
        public async Task<ActionResult<ManualTranBuffer>> Create([FromBody] ManualTranBuffer record)
        {
            // lets check for dup and generate a hash code
            try
            {

                // A FileHash sent by the client is kept as is and used for the duplicate check.
                // One is computed only when it is null or empty.
                if (string.IsNullOrEmpty(record.FileHash))
                {
                    record.FileHash = GenerateFileHash(record);
                }

                // Any positive value from CheckDuplicate counts as a match. A result of 0 lets the
                // insert proceed.
                var existing = await CheckDuplicate(record.FileHash);
                if (existing > 0)
                {
                    // The 409 body carries the hash that matched, so the caller can see which key
                    // collided.
                    return Conflict(new { message = "Duplicate transaction detected. This record already exists in ManualTranBuffer.", FileHash = record.FileHash });
                }


                int newId = 0;

                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                // EXEC passes these placeholders by position, so their order must match the
                // procedure's parameter order. The names must also match the SqlParameter names
                // added below.
                command.CommandText = @"EXEC usp_InsertManualTranBuffer 
                        @RunDate, @Account, @Action, @Symbol, @Description, @Type,
                        @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
                        @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest,
                        @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId,
                        @IsOption, @SecurityTicker, @StrikePrice, @OptionType,
                        @ProcessingStatus, @ProcessingNote, @Entered, @FileHash, @Id OUTPUT";

                // The shared helper adds every placeholder except @Id, which is added separately
                // as an output parameter.
                AddInsertUpdateParameters(command, record);

                // The output parameter gets an explicit Int type because it has no input value to
                // infer a type from.
                var idParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };
                command.Parameters.Add(idParam);

                await _context.Database.OpenConnectionAsync();
                await command.ExecuteNonQueryAsync();

                // The value is available only after execution. If the procedure leaves @Id unset,
                // Value is DBNull, the cast throws, and the request ends in the catch as a 500.
                newId = (int)idParam.Value;

                // GetById returns an ActionResult that wraps an OkObjectResult, so result.Value is
                // null and the record is taken from the OkObjectResult instead. If the re-read
                // finds nothing, the 201 carries a null body.
                var result = await GetById(newId);
                return CreatedAtAction(nameof(GetById), new { id = newId }, result.Value ?? (result.Result as OkObjectResult)?.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating ManualTranBuffer record");
                // Unlike the other actions, this 500 response includes the exception message.
                return StatusCode(500, "Error creating manual transaction buffer record: " + ex.Message);
            }
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] ManualTranBuffer record)
        {
            // This check runs before any database work. A body Id that differs from the route id
            // gets a 400 without touching the table.
            if (id != record.Id)
                return BadRequest("ID mismatch between route and body");

            try
            {

                // The hash is filled in the same way as in Create, but no duplicate check runs on
                // update.
                if (string.IsNullOrEmpty(record.FileHash))
                {
                    record.FileHash = GenerateFileHash(record);
                }

                await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = @"EXEC usp_UpdateManualTranBuffer 
                        @Id, @RunDate, @Account, @Action, @Symbol, @Description, @Type,
                        @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
                        @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest,
                        @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId,
                        @IsOption, @SecurityTicker, @StrikePrice, @OptionType,
                        @ProcessingStatus, @ProcessingNote, @Entered, @FileHash";

                // @Id is added first because it is the first placeholder in the EXEC text, and
                // arguments bind by position.
                command.Parameters.Add(new SqlParameter("@Id", record.Id));
                AddInsertUpdateParameters(command, record);

                await _context.Database.OpenConnectionAsync();
                var rowsAffected = await command.ExecuteNonQueryAsync();

                if (rowsAffected == 0)
                {
                    return NotFound($"ManualTranBuffer record with Id {id} not found");
                }

                return Ok(new { Id = id, Message = "Record updated successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating ManualTranBuffer record with Id {id}");
                return StatusCode(500, "Error updating manual transaction buffer record");
            }
        }

        /// <summary>
        /// Each column is located by name through GetOrdinal, and a column missing from the result
        /// set throws. Id, RunDate, Entered and ImportDate are read without a null test, so a NULL
        /// in any of them throws. Every other column becomes null when the database value is NULL.
        /// Lower-case names such as isOption and optiontype still resolve, because GetOrdinal falls
        /// back to a case-insensitive match. ImportDate is read here but is never sent by the
        /// insert or update.
        /// </summary>
        private ManualTranBuffer MapFromReader(DbDataReader reader)
        {
            return new ManualTranBuffer
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                RunDate = reader.GetDateTime(reader.GetOrdinal("RunDate")),
                Account = reader.IsDBNull(reader.GetOrdinal("Account")) ? null : reader.GetString(reader.GetOrdinal("Account")),
                Action = reader.IsDBNull(reader.GetOrdinal("Action")) ? null : reader.GetString(reader.GetOrdinal("Action")),
                Symbol = reader.IsDBNull(reader.GetOrdinal("Symbol")) ? null : reader.GetString(reader.GetOrdinal("Symbol")),
                Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? null : reader.GetString(reader.GetOrdinal("Description")),
                Type = reader.IsDBNull(reader.GetOrdinal("Type")) ? null : reader.GetString(reader.GetOrdinal("Type")),
                ExchangeQuantity = reader.IsDBNull(reader.GetOrdinal("ExchangeQuantity")) ? null : reader.GetDecimal(reader.GetOrdinal("ExchangeQuantity")),
                ExchangeCurrency = reader.IsDBNull(reader.GetOrdinal("ExchangeCurrency")) ? null : reader.GetString(reader.GetOrdinal("ExchangeCurrency")),
                Quantity = reader.IsDBNull(reader.GetOrdinal("Quantity")) ? null : reader.GetDecimal(reader.GetOrdinal("Quantity")),
                Currency = reader.IsDBNull(reader.GetOrdinal("Currency")) ? null : reader.GetString(reader.GetOrdinal("Currency")),
                Price = reader.IsDBNull(reader.GetOrdinal("Price")) ? null : reader.GetDecimal(reader.GetOrdinal("Price")),
                ExchangeRate = reader.IsDBNull(reader.GetOrdinal("ExchangeRate")) ? null : reader.GetDecimal(reader.GetOrdinal("ExchangeRate")),
                Commission = reader.IsDBNull(reader.GetOrdinal("Commission")) ? null : reader.GetDecimal(reader.GetOrdinal("Commission")),
                Fees = reader.IsDBNull(reader.GetOrdinal("Fees")) ? null : reader.GetDecimal(reader.GetOrdinal("Fees")),
                AccruedInterest = reader.IsDBNull(reader.GetOrdinal("AccruedInterest")) ? null : reader.GetDecimal(reader.GetOrdinal("AccruedInterest")),
                Amount = reader.IsDBNull(reader.GetOrdinal("Amount")) ? null : reader.GetDecimal(reader.GetOrdinal("Amount")),
                SettlementDate = reader.IsDBNull(reader.GetOrdinal("SettlementDate")) ? null : reader.GetDateTime(reader.GetOrdinal("SettlementDate")),
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? null : reader.GetInt32(reader.GetOrdinal("AccountId")),
                SecurityId = reader.IsDBNull(reader.GetOrdinal("SecurityId")) ? null : reader.GetInt32(reader.GetOrdinal("SecurityId")),
                TranTypeId = reader.IsDBNull(reader.GetOrdinal("TranTypeId")) ? null : reader.GetInt32(reader.GetOrdinal("TranTypeId")),
                IsOption = reader.IsDBNull(reader.GetOrdinal("isOption")) ? null : reader.GetBoolean(reader.GetOrdinal("isOption")),
                SecurityTicker = reader.IsDBNull(reader.GetOrdinal("securityTicker")) ? null : reader.GetString(reader.GetOrdinal("securityTicker")),
                StrikePrice = reader.IsDBNull(reader.GetOrdinal("StrikePrice")) ? null : reader.GetDecimal(reader.GetOrdinal("StrikePrice")),
                OptionType = reader.IsDBNull(reader.GetOrdinal("optiontype")) ? null : reader.GetString(reader.GetOrdinal("optiontype")),
                ProcessingStatus = reader.IsDBNull(reader.GetOrdinal("ProcessingStatus")) ? null : reader.GetString(reader.GetOrdinal("ProcessingStatus")),
                ProcessingNote = reader.IsDBNull(reader.GetOrdinal("ProcessingNote")) ? null : reader.GetString(reader.GetOrdinal("ProcessingNote")),
                Entered = reader.GetBoolean(reader.GetOrdinal("Entered")),
                FileHash = reader.IsDBNull(reader.GetOrdinal("FileHash")) ? null : reader.GetString(reader.GetOrdinal("FileHash")),
                ImportDate = reader.GetDateTime(reader.GetOrdinal("ImportDate"))
            };
        }

        /// <summary>
        /// A SqlParameter whose Value is null is not sent at all, and the procedure then fails for
        /// a missing argument. So every nullable field is replaced by DBNull.Value. The (object)
        /// cast gives both sides of ?? a common type. RunDate and Entered are not nullable and are
        /// passed directly. The SQL type of each parameter is inferred from the CLR type of its
        /// value.
        /// </summary>
        private void AddInsertUpdateParameters(DbCommand command, ManualTranBuffer record)
        {
            command.Parameters.Add(new SqlParameter("@RunDate", record.RunDate));
            command.Parameters.Add(new SqlParameter("@Account", record.Account ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Action", record.Action ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Symbol", record.Symbol ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Description", record.Description ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Type", record.Type ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeQuantity", record.ExchangeQuantity ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeCurrency", record.ExchangeCurrency ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Quantity", record.Quantity ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Currency", record.Currency ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Price", record.Price ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeRate", record.ExchangeRate ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Commission", record.Commission ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Fees", record.Fees ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@AccruedInterest", record.AccruedInterest ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Amount", record.Amount ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SettlementDate", record.SettlementDate ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@AccountId", record.AccountId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SecurityId", record.SecurityId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@TranTypeId", record.TranTypeId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@IsOption", record.IsOption ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SecurityTicker", record.SecurityTicker ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@StrikePrice", record.StrikePrice ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@OptionType", record.OptionType ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ProcessingStatus", record.ProcessingStatus ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ProcessingNote", record.ProcessingNote ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Entered", record.Entered));
            command.Parameters.Add(new SqlParameter("@FileHash", record.FileHash ?? (object)DBNull.Value));
        }

        private string GenerateFileHash(ManualTranBuffer record)
        {
            // Create a hash from a combination of the unique fields
            var rawData = $"{record.RunDate:yyyy-MM-dd}|{record.AccountId}|{record.Action}|{record.Symbol}|{record.Amount}|{record.Quantity}";

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));
            // The 32-byte digest becomes 64 upper-case hex characters, which is the form compared
            // by CheckDuplicate.
            return Convert.ToHexString(hashBytes);
        }


        /// <summary>
        /// Create treats the returned number as a count of rows already holding this hash.
        /// </summary>
        private async Task<int> CheckDuplicate(string fileHash)
        {

            await using DbCommand? command = _context.Database.GetDbConnection().CreateCommand();
            command.CommandText = "EXEC usp_CheckManualTranBufferDuplicate @FileHash";
            command.Parameters.Add(new SqlParameter("@FileHash", fileHash));
            await _context.Database.OpenConnectionAsync();

            // ExecuteScalarAsync returns the first column of the first row, or null when the
            // procedure returns no rows. That null is reported as 0, meaning no duplicate.
            var result = await command.ExecuteScalarAsync();
            return result != null ? Convert.ToInt32(result) : 0;
        }


    }
}
