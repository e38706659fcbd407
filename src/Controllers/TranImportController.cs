/*
 * Stages imported transaction rows in a TranBuffer table, runs stored procedures over them for a
 * portfolio, and routes problem rows into ManualTranBuffer. ImportTrans replaces the buffer
 * contents with posted rows for one account inside a database transaction. PreprocessTranBuffer
 * runs a procedure and returns its rows. ReplaceTrans first copies rows marked
 * 'Skipped-CorporateAction' into ManualTranBuffer and only then runs the ReplaceTrans procedure.
 * MoveErrorsToManual inserts client-posted rows into ManualTranBuffer, and both paths into that
 * table skip a row whose SHA-256 hash of key fields already exists there. Every raw command
 * borrows the context's single connection, which the methods open explicitly and leave open for
 * the following commands.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token resolves to TranImport, so each action route is appended to
    /// api/TranImport; for example, ImportTrans for account 5 is POST api/TranImport/TranImport/5.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class TranImportController : ControllerBase
    {
        /// <summary>
        /// Supplies both the EF transaction used by ImportTrans and the underlying DbConnection on
        /// which the other methods build raw ADO.NET commands, so every command in a request runs
        /// on the same connection.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TranImportController> _logger;

        public TranImportController(ApplicationDbContext context, ILogger<TranImportController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Returns 400 for a null or empty body before it checks the account, so a request that
        /// fails both checks gets the transactions message. Any exception after validation becomes
        /// a 500 response with a fixed text.
        /// </summary>
        [HttpPost("TranImport/{accountId}")]
        public async Task<IActionResult> ImportTrans([FromBody] List<TranBuffer> trans, [FromRoute] int accountId)
        {

            if (trans == null || !trans.Any())
            {
                return BadRequest("No transactions provided for import");
            }
            
            // Zero and negative IDs are rejected here; whether a positive ID exists is not checked
            // in this method.
            if (accountId <= 0)
            {
                return BadRequest("Invalid account ID");
            }
            
            try
            {
                // The clear and all inserts run inside this transaction. If any step throws before
                // CommitAsync, disposing the uncommitted transaction rolls it back, so the buffer
                // keeps its previous contents rather than a partial import.
                using var transaction = await _context.Database.BeginTransactionAsync();

                // Clear out old buffer data once.
                await _context.Database.ExecuteSqlRawAsync("EXEC ClearTranBuffer");

                // Assign AccountId to each transaction.
                foreach (var tran in trans)
                {
                    // Overwrites any AccountId the client sent, so every stored row carries the
                    // route value; a body row with AccountId 7 posted for account 3 is stored with
                    // 3.
                    tran.AccountId = accountId;
                }

                // EXEC binds arguments by position, so the order of the 21 placeholders must match
                // the procedure's parameter order; the SqlParameter names only tie values to
                // placeholders. SecurityTicker, StrikePrice and the processing fields are not sent
                // by this call.
                const string insertQuery = "EXEC insertTranBuffer @RunDate, @Account, @Action, @Symbol, @Description, @Type, @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency, @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest, @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId, @IsOption";

                // Insert one-by-one.
                foreach (var tran in trans)
                {
                    // A fresh parameter set is built for each row, because a SqlParameter can
                    // belong to only one command's collection. Null properties become
                    // DBNull.Value, since a SqlParameter whose Value is null is treated as not
                    // supplied; RunDate is passed without that fallback.
                    var parameters = new[]
                    {
                        new SqlParameter("@RunDate", tran.RunDate),
                        new SqlParameter("@Account", tran.Account ?? (object)DBNull.Value),
                        new SqlParameter("@Action", tran.Action ?? (object)DBNull.Value),
                        new SqlParameter("@Symbol", tran.Symbol ?? (object)DBNull.Value),
                        new SqlParameter("@Description", tran.Description ?? (object)DBNull.Value),
                        new SqlParameter("@Type", tran.Type ?? (object)DBNull.Value),
                        new SqlParameter("@ExchangeQuantity", tran.ExchangeQuantity ?? (object)DBNull.Value),
                        new SqlParameter("@ExchangeCurrency", tran.ExchangeCurrency ?? (object)DBNull.Value),
                        new SqlParameter("@Quantity", tran.Quantity ?? (object)DBNull.Value),
                        new SqlParameter("@Currency", tran.Currency ?? (object)DBNull.Value),
                        new SqlParameter("@Price", tran.Price ?? (object)DBNull.Value),
                        new SqlParameter("@ExchangeRate", tran.ExchangeRate ?? (object)DBNull.Value),
                        new SqlParameter("@Commission", tran.Commission ?? (object)DBNull.Value),
                        new SqlParameter("@Fees", tran.Fees ?? (object)DBNull.Value),
                        new SqlParameter("@AccruedInterest", tran.AccruedInterest ?? (object)DBNull.Value),
                        new SqlParameter("@Amount", tran.Amount ?? (object)DBNull.Value),
                        new SqlParameter("@SettlementDate", tran.SettlementDate ?? (object)DBNull.Value),
                        new SqlParameter("@AccountId", tran.AccountId ?? (object)DBNull.Value),
                        new SqlParameter("@SecurityId", tran.SecurityId ?? (object)DBNull.Value),
                        new SqlParameter("@TranTypeId", tran.TranTypeId ?? (object)DBNull.Value),
                        new SqlParameter("@IsOption", tran.IsOption ?? (object)DBNull.Value)
                    };

                    // Runs one round trip per row, so importing N rows costs N procedure calls
                    // after the single clear.
                    await _context.Database.ExecuteSqlRawAsync(insertQuery, parameters);
                }

                await transaction.CommitAsync();
                // The reported count is the number of posted rows, which equals the rows inserted
                // because any failed insert sends control to the catch.
                return Ok($"Successfully imported {trans.Count} transactions");
            }
            catch (Exception ex)
            {
                // The client receives only the fixed text, and the exception details go to the
                // log.
                _logger.LogError(ex, "Error importing transactions");
                return StatusCode(500, "An error occurred while importing transactions");
            }
        }

        /// <summary>
        /// Maps each result row of the PreprocessTranBuffer procedure into a TranBuffer and returns
        /// the list as JSON; a procedure that yields no rows gives 200 with an empty array.
        /// </summary>
        [HttpGet("preprocesstranbuffer/{portfolioId}")]
        public async Task<IActionResult> PreprocessTranBuffer(int portfolioId)
        {
            try
            {
                var results = new List<TranBuffer>();
                // The command is created on the context's connection but not attached to any EF
                // transaction, so it runs on its own.
                await using var command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC PreprocessTranBuffer @PortfolioId";
                command.Parameters.Add(new SqlParameter("@PortfolioId", portfolioId));

                // A command needs an open connection. Opening it through the context leaves the
                // connection open for the rest of the context's lifetime instead of closing it
                // after this call.
                _context.Database.OpenConnection();
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by ordinal, 0 RunDate through 24 ProcessingNote, so this
                    // mapping depends on the procedure returning columns in that exact order.
                    // Column 0 is read without a null check and must therefore be non-null; every
                    // other column maps DB null to a C# null.
                    var tran = new TranBuffer
                    {
                        RunDate = reader.GetDateTime(0),
                        Account = reader.IsDBNull(1) ? null : reader.GetString(1),
                        Action = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Symbol = reader.IsDBNull(3) ? null : reader.GetString(3),
                        Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                        Type = reader.IsDBNull(5) ? null : reader.GetString(5),
                        ExchangeQuantity = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                        ExchangeCurrency = reader.IsDBNull(7) ? null : reader.GetString(7),
                        Quantity = reader.IsDBNull(8) ? null : reader.GetDecimal(8),
                        Currency = reader.IsDBNull(9) ? null : reader.GetString(9),
                        Price = reader.IsDBNull(10) ? null : reader.GetDecimal(10),
                        ExchangeRate = reader.IsDBNull(11) ? null : reader.GetDecimal(11),
                        Commission = reader.IsDBNull(12) ? null : reader.GetDecimal(12),
                        Fees = reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                        AccruedInterest = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                        Amount = reader.IsDBNull(15) ? null : reader.GetDecimal(15),
                        SettlementDate = reader.IsDBNull(16) ? null : reader.GetDateTime(16),
                        AccountId = reader.IsDBNull(17) ? null : reader.GetInt32(17),
                        SecurityId = reader.IsDBNull(18) ? null : reader.GetInt32(18),
                        TranTypeId = reader.IsDBNull(19) ? null : reader.GetInt32(19),
                        IsOption = reader.IsDBNull(20) ? null : reader.GetBoolean(20),
                        SecurityTicker = reader.IsDBNull(21) ? null : reader.GetString(21),
                        StrikePrice = reader.IsDBNull(22) ? null : reader.GetDecimal(22),
                        ProcessingStatus = reader.IsDBNull(23) ? null : reader.GetString(23),
                        ProcessingNote = reader.IsDBNull(24) ? null : reader.GetString(24)
                    };
                    results.Add(tran);
                }

                return Ok(results);
            }
            catch (SqlException ex)
            {
                // SQL Server errors are caught separately so the response body carries the
                // server's error message with a database prefix; other exceptions return their
                // message with a different prefix.
                _logger.LogError(ex, "SQL Error executing PreprocessTranBuffer for portfolio {PortfolioId}", portfolioId);
                return StatusCode(500, $"Database error: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing PreprocessTranBuffer for portfolio {PortfolioId}", portfolioId);
                return StatusCode(500, $"Error preprocessing transactions: {ex.Message}");
            }
        }

        /// <summary>
        /// The order of steps matters: skipped rows are read from TranBuffer by status before the
        /// ReplaceTrans procedure runs. If the copy throws, the helper rethrows and the procedure
        /// is never executed. Success returns 200 with an empty body.
        /// </summary>
        [HttpPost("replacetrans/{portfolioId}")]
        public async Task<IActionResult> ReplaceTrans(int portfolioId)
        {
            try
            {
                // First, copy Skipped-CorporateAction transactions to ManualTranBuffer
                await MoveSkippedTransactionsToManualBuffer();

                await using var command = _context.Database.GetDbConnection().CreateCommand();
                command.CommandText = "EXEC ReplaceTrans @PortfolioId";
                command.Parameters.Add(new SqlParameter("@PortfolioId", portfolioId));

                _context.Database.OpenConnection();
                await command.ExecuteNonQueryAsync();

                return Ok();
            }
            catch (SqlException ex)
            {
                _logger.LogError(ex, "Error executing ReplaceTrans for portfolio {PortfolioId}", portfolioId);
                // A SqlException rethrown by the helper also lands here, so a failure while
                // copying skipped rows returns the SQL message as a 500 response.
                return StatusCode(500, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error executing ReplaceTrans for portfolio {PortfolioId}", portfolioId);
                return StatusCode(500, "An unexpected error occurred");
            }
        }

        /// <summary>
        /// Reads every TranBuffer row with status 'Skipped-CorporateAction', then for each row
        /// computes a hash, asks usp_CheckManualTranBufferDuplicate whether it exists, and inserts
        /// it only when it does not. There is no transaction, so rows inserted before a failure
        /// stay in ManualTranBuffer. All rows are read and the reader is disposed before any
        /// insert, so only one command is active on the shared connection at a time.
        /// </summary>
        private async Task MoveSkippedTransactionsToManualBuffer()
        {
            try
            {
                // First, get all Skipped-CorporateAction transactions from TranBuffer
                var skippedTransactions = new List<TranBuffer>();
                
                await using (var command = _context.Database.GetDbConnection().CreateCommand())
                {
                    // The column list order fixes the ordinals used in the mapping below; names
                    // containing spaces are bracketed.
                    command.CommandText = @"
                        SELECT 
                            [Run Date], Account, Action, Symbol, Description, Type,
                            [Exchange Quantity], [Exchange Currency], Quantity, Currency,
                            Price, [Exchange Rate], Commission, Fees, [Accrued Interest],
                            Amount, [Settlement Date], AccountId, SecurityId, TranTypeId,
                            isOption, securityTicker, StrikePrice, ProcessingStatus, ProcessingNote
                        FROM TranBuffer 
                        WHERE ProcessingStatus = 'Skipped-CorporateAction'";
                    
                    // Opens the shared connection that the later check and insert commands reuse;
                    // those methods open it only if it has been closed.
                    await _context.Database.OpenConnectionAsync();
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Uses the same ordinal mapping as PreprocessTranBuffer, so the SELECT
                            // list above and the procedure's result columns must stay in the same
                            // order.
                            var tran = new TranBuffer
                            {
                                RunDate = reader.GetDateTime(0),
                                Account = reader.IsDBNull(1) ? null : reader.GetString(1),
                                Action = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Symbol = reader.IsDBNull(3) ? null : reader.GetString(3),
                                Description = reader.IsDBNull(4) ? null : reader.GetString(4),
                                Type = reader.IsDBNull(5) ? null : reader.GetString(5),
                                ExchangeQuantity = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                                ExchangeCurrency = reader.IsDBNull(7) ? null : reader.GetString(7),
                                Quantity = reader.IsDBNull(8) ? null : reader.GetDecimal(8),
                                Currency = reader.IsDBNull(9) ? null : reader.GetString(9),
                                Price = reader.IsDBNull(10) ? null : reader.GetDecimal(10),
                                ExchangeRate = reader.IsDBNull(11) ? null : reader.GetDecimal(11),
                                Commission = reader.IsDBNull(12) ? null : reader.GetDecimal(12),
                                Fees = reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                                AccruedInterest = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                                Amount = reader.IsDBNull(15) ? null : reader.GetDecimal(15),
                                SettlementDate = reader.IsDBNull(16) ? null : reader.GetDateTime(16),
                                AccountId = reader.IsDBNull(17) ? null : reader.GetInt32(17),
                                SecurityId = reader.IsDBNull(18) ? null : reader.GetInt32(18),
                                TranTypeId = reader.IsDBNull(19) ? null : reader.GetInt32(19),
                                IsOption = reader.IsDBNull(20) ? null : reader.GetBoolean(20),
                                SecurityTicker = reader.IsDBNull(21) ? null : reader.GetString(21),
                                StrikePrice = reader.IsDBNull(22) ? null : reader.GetDecimal(22),
                                ProcessingStatus = reader.IsDBNull(23) ? null : reader.GetString(23),
                                ProcessingNote = reader.IsDBNull(24) ? null : reader.GetString(24)
                            };
                            skippedTransactions.Add(tran);
                        }
                    }
                }

                // The message is built by interpolation, so the count is logged as text rather
                // than as a structured property.
                _logger.LogInformation($"Found {skippedTransactions.Count} skipped transactions to move to ManualTranBuffer");

                // Move each skipped transaction to ManualTranBuffer
                int insertedCount = 0;
                // Both counters serve only the summary log line after the loop.
                int duplicateCount = 0;

                // Each row is checked after the previous row's insert has run, so the duplicate
                // check for a later row can see rows added earlier in the same run.
                foreach (var tran in skippedTransactions)
                {
                    // Generate hash for duplicate detection
                    var fileHash = GenerateTransactionHash(tran);
                    
                    // Check for duplicates in ManualTranBuffer
                    var isDuplicate = await CheckManualTranBufferDuplicate(fileHash);
                    
                    if (!isDuplicate)
                    {
                        // The row keeps its own ProcessingStatus and note, so it arrives in
                        // ManualTranBuffer still marked 'Skipped-CorporateAction'.
                        await InsertIntoManualTranBuffer(tran, fileHash);
                        insertedCount++;
                    }
                    else
                    {
                        duplicateCount++;
                        // The log names only the action and run date, which is not enough to tell
                        // two duplicates apart.
                        _logger.LogInformation($"Skipping duplicate transaction: {tran.Action} on {tran.RunDate:yyyy-MM-dd}");
                    }
                }

                _logger.LogInformation($"Moved {insertedCount} skipped transactions to ManualTranBuffer, skipped {duplicateCount} duplicates");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error moving skipped transactions to ManualTranBuffer");
                // Rethrowing lets ReplaceTrans see the failure, log it again and skip its
                // procedure call.
                throw;
            }
        }

        /// <summary>
        /// Builds a pipe-joined string of run date (time of day dropped), AccountId, Action,
        /// Symbol, Amount and Quantity, and returns its SHA-256 digest as 64 uppercase hex
        /// characters. Null fields render as empty text. For example, account 3, action BUY, symbol
        /// ABC, amount 100.50 and a null quantity give a string that ends with
        /// "|3|BUY|ABC|100.50|". Rows that differ only in other fields, such as Description, Price
        /// or time of day, get the same hash. Decimals are formatted with the current culture, so
        /// the decimal separator follows the server's settings.
        /// </summary>
        private string GenerateTransactionHash(TranBuffer tran)
        {
            // Create a hash based on key transaction fields for duplicate detection
            var hashInput = $"{tran.RunDate:yyyy-MM-dd}|{tran.AccountId}|{tran.Action}|{tran.Symbol}|{tran.Amount}|{tran.Quantity}";
            
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(hashInput));
            return Convert.ToHexString(hashBytes);
        }

        /// <summary>
        /// Returns true only when the procedure's first column of its first row converts to an
        /// integer above zero; a query with no result row gives a null scalar and counts as not
        /// duplicate.
        /// </summary>
        private async Task<bool> CheckManualTranBufferDuplicate(string fileHash)
        {
            await using var command = _context.Database.GetDbConnection().CreateCommand();
            command.CommandText = "EXEC usp_CheckManualTranBufferDuplicate @FileHash";
            command.Parameters.Add(new SqlParameter("@FileHash", fileHash));
            
            if (_context.Database.GetDbConnection().State != ConnectionState.Open)
                await _context.Database.OpenConnectionAsync();
                
            var result = await command.ExecuteScalarAsync();
            return result != null && Convert.ToInt32(result) > 0;
        }

        /// <summary>
        /// Calls usp_InsertManualTranBuffer with 29 positional arguments, so the placeholder order
        /// must match the procedure's parameters. OptionType is always null and Entered is always
        /// false.
        /// </summary>
        private async Task InsertIntoManualTranBuffer(TranBuffer tran, string fileHash)
        {
            await using var command = _context.Database.GetDbConnection().CreateCommand();
            command.CommandText = @"EXEC usp_InsertManualTranBuffer 
                    @RunDate, @Account, @Action, @Symbol, @Description, @Type,
                    @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
                    @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest,
                    @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId,
                    @IsOption, @SecurityTicker, @StrikePrice, @OptionType,
                    @ProcessingStatus, @ProcessingNote, @Entered, @FileHash, @Id OUTPUT";

            command.Parameters.Add(new SqlParameter("@RunDate", tran.RunDate));
            command.Parameters.Add(new SqlParameter("@Account", tran.Account ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Action", tran.Action ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Symbol", tran.Symbol ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Description", tran.Description ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Type", tran.Type ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeQuantity", tran.ExchangeQuantity ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeCurrency", tran.ExchangeCurrency ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Quantity", tran.Quantity ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Currency", tran.Currency ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Price", tran.Price ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ExchangeRate", tran.ExchangeRate ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Commission", tran.Commission ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Fees", tran.Fees ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@AccruedInterest", tran.AccruedInterest ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Amount", tran.Amount ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SettlementDate", tran.SettlementDate ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@AccountId", tran.AccountId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SecurityId", tran.SecurityId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@TranTypeId", tran.TranTypeId ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@IsOption", tran.IsOption ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SecurityTicker", tran.SecurityTicker ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@StrikePrice", tran.StrikePrice ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@OptionType", DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ProcessingStatus", tran.ProcessingStatus ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@ProcessingNote", tran.ProcessingNote ?? (object)DBNull.Value));
            command.Parameters.Add(new SqlParameter("@Entered", false)); // Default to false for new entries
            command.Parameters.Add(new SqlParameter("@FileHash", fileHash));
            
            // Declares @Id as an int output parameter so that the positional @Id OUTPUT argument
            // in the EXEC text has a matching parameter.
            var outputParam = new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output };
            command.Parameters.Add(outputParam);

            // Opens the connection only if it is closed, so calls made after the helper's read
            // reuse the connection it already opened.
            if (_context.Database.GetDbConnection().State != ConnectionState.Open)
                await _context.Database.OpenConnectionAsync();
                
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts client-posted rows into ManualTranBuffer with status forced to
        /// Manual-Processing, skipping those whose hash is already stored. Unlike ReplaceTrans, the
        /// duplicate check is an inline COUNT query rather than the stored procedure. There is no
        /// transaction, so if a later row fails, the earlier inserts remain even though the
        /// response is 500.
        /// </summary>
        [HttpPost("moveerrorsomanual")]
        public async Task<IActionResult> MoveErrorsToManual([FromBody] List<TranBuffer> errorRecords)
        {
            if (errorRecords == null || !errorRecords.Any())
            {
                return BadRequest("No error records provided");
            }

            try
            {
                int insertedCount = 0;
                int duplicateCount = 0;

                // Uses the same hash as the skipped-row path, so a row already moved by
                // ReplaceTrans with identical key fields is treated as a duplicate here.
                foreach (var tran in errorRecords)
                {
                    // Generate hash for duplicate detection
                    var fileHash = GenerateTransactionHash(tran);

                    // Check for duplicate in ManualTranBuffer
                    await using (var checkCommand = _context.Database.GetDbConnection().CreateCommand())
                    {
                        checkCommand.CommandText = "SELECT COUNT(*) FROM ManualTranBuffer WHERE FileHash = @FileHash";
                        checkCommand.Parameters.Add(new SqlParameter("@FileHash", fileHash));
                        
                        if (_context.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                            await _context.Database.OpenConnectionAsync();
                            
                        var duplicateCountResult = await checkCommand.ExecuteScalarAsync();
                        // COUNT(*) always returns one row holding an int, so the scalar can be
                        // cast directly.
                        int existingCount = (int)duplicateCountResult;
                        
                        // A match increments the duplicate counter and moves on to the next record
                        // without running the insert block.
                        if (existingCount > 0)
                        {
                            duplicateCount++;
                            continue; // Skip duplicate
                        }
                    }

                    // Insert into ManualTranBuffer using usp_InsertManualTranBuffer
                    await using (var insertCommand = _context.Database.GetDbConnection().CreateCommand())
                    {
                        insertCommand.CommandText = @"
                            EXEC usp_InsertManualTranBuffer 
                                @RunDate, @Account, @Action, @Symbol, @Description, @Type,
                                @ExchangeQuantity, @ExchangeCurrency, @Quantity, @Currency,
                                @Price, @ExchangeRate, @Commission, @Fees, @AccruedInterest,
                                @Amount, @SettlementDate, @AccountId, @SecurityId, @TranTypeId,
                                @IsOption, @SecurityTicker, @StrikePrice, @OptionType,
                                @ProcessingStatus, @ProcessingNote, @Entered, @FileHash, @Id OUTPUT";

                        insertCommand.Parameters.Add(new SqlParameter("@RunDate", tran.RunDate));
                        insertCommand.Parameters.Add(new SqlParameter("@Account", tran.Account ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Action", tran.Action ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Symbol", tran.Symbol ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Description", tran.Description ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Type", tran.Type ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@ExchangeQuantity", tran.ExchangeQuantity ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@ExchangeCurrency", tran.ExchangeCurrency ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Quantity", tran.Quantity ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Currency", tran.Currency ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Price", tran.Price ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@ExchangeRate", tran.ExchangeRate ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Commission", tran.Commission ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Fees", tran.Fees ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@AccruedInterest", tran.AccruedInterest ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@Amount", tran.Amount ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@SettlementDate", tran.SettlementDate ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@AccountId", tran.AccountId ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@SecurityId", tran.SecurityId ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@TranTypeId", tran.TranTypeId ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@IsOption", tran.IsOption ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@SecurityTicker", tran.SecurityTicker ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@StrikePrice", tran.StrikePrice ?? (object)DBNull.Value));
                        insertCommand.Parameters.Add(new SqlParameter("@OptionType", DBNull.Value));
                        // The status is fixed regardless of what the client sent in
                        // ProcessingStatus.
                        insertCommand.Parameters.Add(new SqlParameter("@ProcessingStatus", "Manual-Processing"));
                        // Only a null note is replaced with the default text; an empty string is
                        // stored as sent.
                        insertCommand.Parameters.Add(new SqlParameter("@ProcessingNote", tran.ProcessingNote ?? "Moved to manual processing due to validation errors"));
                        insertCommand.Parameters.Add(new SqlParameter("@Entered", false)); // Default to false
                        insertCommand.Parameters.Add(new SqlParameter("@FileHash", fileHash));
                        
                        var outputParam = new SqlParameter("@Id", System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.Output };
                        insertCommand.Parameters.Add(outputParam);

                        if (_context.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                            await _context.Database.OpenConnectionAsync();
                            
                        await insertCommand.ExecuteNonQueryAsync();
                        insertedCount++;
                    }
                }

                // For example, five posted rows of which two already exist give "Successfully
                // moved 3 error record(s) to manual processing. Skipped 2 duplicate(s)."; with no
                // duplicates the second sentence is omitted.
                string message = $"Successfully moved {insertedCount} error record(s) to manual processing.";
                if (duplicateCount > 0)
                {
                    message += $" Skipped {duplicateCount} duplicate(s).";
                }

                return Ok(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error moving error records to ManualTranBuffer");
                // The exception message is returned in the response body along with the 500
                // status.
                return StatusCode(500, $"An error occurred: {ex.Message}");
            }
        }
    }
}
