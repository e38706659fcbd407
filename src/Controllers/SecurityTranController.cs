/*
 * Serves REST endpoints for security transactions. Some reads use EF Core LINQ on
 * ApplicationDbContext; balances, date-filtered lists, inserts, updates, deletes and swap
 * operations run stored procedures through ADO.NET commands. Several reads, and the body returned
 * after a create, go through GetSecurityTransWithDescriptions, which loads whole tables and joins
 * account, security and transaction-type descriptions in memory before the caller filters and
 * sorts. Create and update take an untyped JSON body, pull each field out of it by hand, and bind
 * the values as procedure parameters. Every action catches exceptions, logs them and answers 500
 * with a fixed message; two of them also append the exception text.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// All routes resolve under api/SecurityTran. [ApiController] turns model-binding failures into
    /// automatic 400 responses before an action runs, for example a non-numeric {id} or a date
    /// segment that cannot be parsed.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class SecurityTranController : ControllerBase
    {
        /// <summary>
        /// Serves two roles: LINQ queries against the mapped sets, and the source of the connection
        /// string for the raw SqlConnection/SqlCommand calls that most actions make.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Receives both interpolated messages and structured templates. Exception details go only
        /// here and are not sent to the client, except in the Summary and Swap endpoints.
        /// </summary>
        private readonly ILogger<SecurityTranController> _logger;

        /// <summary>
        /// Both dependencies come from dependency injection and are only stored; nothing is queried
        /// until an action runs.
        /// </summary>
        public SecurityTranController(ApplicationDbContext context, ILogger<SecurityTranController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/SecurityTran
        [HttpGet]
        public async Task<ActionResult<IEnumerable<SecurityTranDTO>>> GetSecurityTrans()
        {
            // Loads every transaction through the helper and sorts newest first in memory.
            // OrderByDescending is stable, so rows with equal TranDate keep the order the helper
            // produced.
            try
            {
                var securityTrans = await GetSecurityTransWithDescriptions();
                return securityTrans.OrderByDescending(st => st.TranDate).ToList();
            }
            catch (Exception ex)
            {
                // The client receives only the generic text below. The stack trace and inner
                // exceptions are logged here.
                _logger.LogError(ex, "Error getting security transactions");
                return StatusCode(500, "An error occurred while retrieving security transactions");
            }
        }

        // GET: api/SecurityTran/ByAccount/{accountId}
        [HttpGet("ByAccount/{accountId}")]
        public async Task<ActionResult<IEnumerable<SecurityTranDTO>>> GetSecurityTransByAccount(int accountId)
        {
            try
            {
                var securityTrans = await GetSecurityTransWithDescriptions();
                // The filter runs only after the whole table and all lookup tables have been
                // loaded, so cost follows table size, not account size. An accountId with no rows
                // gives 200 with an empty list, not 404.
                var filteredTrans = securityTrans.Where(st => st.AccountId == accountId);
                return filteredTrans.OrderByDescending(st => st.TranDate).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security transactions for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving security transactions");
            }
        }

        // GET: api/SecurityTran/5
        [HttpGet("{id}")]
        public async Task<ActionResult<SecurityTranDTO>> GetSecurityTran(int id)
        {
            try
            {
                var securityTrans = await GetSecurityTransWithDescriptions();
                // Loads everything and takes the first row with a matching Id. When no row
                // matches, FirstOrDefault yields null, which becomes the 404 below.
                var securityTran = securityTrans.FirstOrDefault(st => st.Id == id);
                if (securityTran == null)
                {
                    return NotFound();
                }
                // The implicit conversion from the DTO to ActionResult<SecurityTranDTO> produces a
                // 200 response carrying the object.
                return securityTran;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security transaction {id}");
                return StatusCode(500, "An error occurred while retrieving the security transaction");
            }
        }

        // GET: api/SecurityTran/Accounts
        [HttpGet("Accounts")]
        public async Task<ActionResult<IEnumerable<Account>>> GetAccounts()
        {
            try
            {
                // Sorting by Description happens in the query. The Account entities are returned
                // directly rather than as DTOs, so every mapped property is serialized.
                var accounts = await _context.Accounts.OrderBy(a => a.Description).ToListAsync();
                return accounts;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting accounts");
                return StatusCode(500, "An error occurred while retrieving accounts");
            }
        }

        // GET: api/SecurityTran/Summary
        [HttpGet("Summary")]
        public async Task<ActionResult<IEnumerable<SecurityTranSummary>>> GetSecurityTranSummary([FromQuery] int accountId, [FromQuery] DateTime startDate, [FromQuery] DateTime endDate)
        {
            try
            {
                // This message uses string interpolation rather than a structured template, so the
                // dates are rendered here with the yyyy-MM-dd format.
                _logger.LogInformation($"Getting security transaction summary for account {accountId} from {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}");

                // All three are plain [FromQuery] value types, so an omitted query value binds to
                // its default (0 or DateTime.MinValue) rather than failing validation. Unlike the
                // balance endpoints, the dates are not truncated, so any time part reaches the
                // procedure.
                var accountIdParam = new SqlParameter("@AccountId", accountId);
                var startDateParam = new SqlParameter("@StartDate", startDate);
                var endDateParam = new SqlParameter("@EndDate", endDate);

                // SqlQueryRaw maps each result column to the SecurityTranSummary property of the
                // same name. The SqlParameter objects are bound by the names used in the EXEC
                // text, so values are never spliced into the SQL string.
                var result = await _context.Database
                    .SqlQueryRaw<SecurityTranSummary>("EXEC usp_SelectSecurityTranSummary @AccountId, @StartDate, @EndDate", 
                        accountIdParam, startDateParam, endDateParam)
                    .ToListAsync();

                // An empty result set still returns 200 with an empty JSON array.
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security transaction summary for account {accountId}");
                // Unlike most actions here, this one appends the exception message to the response
                // body.
                return StatusCode(500, "An error occurred while retrieving the security transaction summary: " + ex.Message);
            }
        }

        // GET: api/SecurityTran/openbal/{accountId}/{startDate}
        [HttpGet("openbal/{accountId}/{startDate}")]
        public async Task<ActionResult<decimal>> GetOpeningBalance(int accountId, DateTime startDate)
        {
            try
            {
                // Starts at 0, so the value returned is 0 whenever the procedure yields no row.
                decimal openingBalance = 0;

                // A new connection is built from the context's connection string, so it is
                // independent of EF's own connection. The using block closes it before the
                // response is returned.
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    // The connection must be open before the command executes; SqlCommand does not
                    // open it itself.
                    await connection.OpenAsync();
                    
                    using (var command = new SqlCommand("usp_SecurityTran_OpenBal", connection))
                    {
                        // Setting StoredProcedure makes the command text a procedure name rather
                        // than a SQL batch, and the parameters are passed by name.
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        // .Date drops the time of day, so a request carrying 14:30 on a given day
                        // sends midnight of that day. The procedure therefore sees whole days
                        // only.
                        command.Parameters.Add(new SqlParameter("@StartDate", startDate.Date));

                        // ExecuteScalarAsync returns the first column of the first row and ignores
                        // any other columns or rows.
                        var result = await command.ExecuteScalarAsync();
                        // A null result means the procedure returned no rows, and it is reported
                        // as 0. Convert.ToDecimal accepts any numeric column type the procedure
                        // returns.
                        openingBalance = result != null ? Convert.ToDecimal(result) : 0;
                    }
                }

                // The decimal converts implicitly to ActionResult<decimal>, so the body is a bare
                // JSON number.
                return openingBalance;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting opening balance for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving opening balance");
            }
        }

        // GET: api/SecurityTran/closebal/{accountId}/{endDate}
        [HttpGet("closebal/{accountId}/{endDate}")]
        public async Task<ActionResult<decimal>> GetClosingBalance(int accountId, DateTime endDate)
        {
            try
            {
                // Mirrors GetOpeningBalance: 0 stands whenever the procedure returns no rows.
                decimal closingBalance = 0;

                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    
                    // Same pattern as the opening balance, with a different procedure name and an
                    // @EndDate parameter.
                    using (var command = new SqlCommand("usp_SecurityTran_CloseBal", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        // As with the opening balance, the time part is dropped, so a late-evening
                        // value and midnight of the same day give the same request.
                        command.Parameters.Add(new SqlParameter("@EndDate", endDate.Date));

                        var result = await command.ExecuteScalarAsync();
                        // A missing row maps to 0; otherwise the first column of the first row is
                        // converted to decimal.
                        closingBalance = result != null ? Convert.ToDecimal(result) : 0;
                    }
                }

                return closingBalance;
            }
            catch (Exception ex)
            {
                // This log entry carries the account but not the date, because only the account id
                // appears in the message.
                _logger.LogError(ex, $"Error getting closing balance for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving closing balance");
            }
        }

        // GET: api/SecurityTran/openbalv2/{accountId}/{startDate}
        [HttpGet("openbalv2/{accountId}/{startDate}")]
        public async Task<ActionResult<AccountBalanceResult>> GetOpeningBalanceV2(int accountId, DateTime startDate)
        {
            try
            {
                // Pre-initialized so that when the procedure returns no rows the caller still gets
                // 200 with a freshly constructed AccountBalanceResult holding its default values.
                AccountBalanceResult result = new AccountBalanceResult();

                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    
                    // The V2 procedure returns three named columns instead of one scalar, and they
                    // are read from the first row only.
                    using (var command = new SqlCommand("usp_SecurityTran_OpenBalV2", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        // Truncated to the day, like the scalar opening-balance call.
                        command.Parameters.Add(new SqlParameter("@StartDate", startDate.Date));

                        // The reader is disposed before the connection, following the nesting of
                        // the using blocks.
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Only one ReadAsync call is made, so any rows after the first are
                            // ignored.
                            if (await reader.ReadAsync())
                            {
                                // Columns are found by name through GetOrdinal, so their order in
                                // the procedure output does not matter. GetDecimal throws when a
                                // column is SQL NULL or not a decimal type, and that ends in the
                                // 500 branch.
                                result = new AccountBalanceResult
                                {
                                    SecurityMV = reader.GetDecimal(reader.GetOrdinal("SecurityMV")),
                                    CashBalance = reader.GetDecimal(reader.GetOrdinal("CashBalance")),
                                    TotalBalance = reader.GetDecimal(reader.GetOrdinal("TotalBalance"))
                                };
                            }
                        }
                    }
                }

                // Either the defaults or the values from the first row are returned as JSON with
                // three fields.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting opening balance V2 for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving opening balance");
            }
        }

        // GET: api/SecurityTran/closebalv2/{accountId}/{endDate}
        [HttpGet("closebalv2/{accountId}/{endDate}")]
        public async Task<ActionResult<AccountBalanceResult>> GetClosingBalanceV2(int accountId, DateTime endDate)
        {
            try
            {
                // Same default-instance fallback as the opening V2 endpoint when no row comes
                // back.
                AccountBalanceResult result = new AccountBalanceResult();

                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    
                    // Same reader pattern as GetOpeningBalanceV2, with an @EndDate parameter.
                    using (var command = new SqlCommand("usp_SecurityTran_CloseBalV2", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        command.Parameters.Add(new SqlParameter("@EndDate", endDate.Date));

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // Reads the three columns by name from the first row. A NULL in
                                // any of them throws, so the result is never partially filled.
                                result = new AccountBalanceResult
                                {
                                    SecurityMV = reader.GetDecimal(reader.GetOrdinal("SecurityMV")),
                                    CashBalance = reader.GetDecimal(reader.GetOrdinal("CashBalance")),
                                    TotalBalance = reader.GetDecimal(reader.GetOrdinal("TotalBalance"))
                                };
                            }
                        }
                    }
                }

                // Without a row, the body is the default AccountBalanceResult rather than 404.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting closing balance V2 for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving closing balance");
            }
        }

        // GET: api/SecurityTran/byaccount/{accountId}/{startDate}/{endDate}
        [HttpGet("byaccount/{accountId}/{startDate}/{endDate}")]
        public async Task<ActionResult<IEnumerable<SecurityTranDTO>>> GetSecurityTransByAccountAndDate(int accountId, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Filled row by row from the reader, then sorted before it is returned.
                var securityTrans = new List<SecurityTranDTO>();

                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    
                    // Unlike GetSecurityTransByAccount, the account and date filtering happen
                    // inside the procedure, so only matching rows travel from the database.
                    using (var command = new SqlCommand("usp_SecurityTran_ByAccountAndDate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        command.Parameters.Add(new SqlParameter("@StartDate", startDate.Date));
                        // Both bounds lose their time part before reaching the procedure.
                        command.Parameters.Add(new SqlParameter("@EndDate", endDate.Date));

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // The string-keyed reader overloads look up the column ordinal on
                                // every call. Columns read without an IsDBNull guard throw if
                                // NULL, while guarded ones map NULL to null. AddOrSubtract falls
                                // back to "add", the same default GetSecurityTransWithDescriptions
                                // applies, and ExpiryDate keeps only the date part of the returned
                                // DateTime.
                                var dto = new SecurityTranDTO
                                {
                                    Id = reader.GetInt32("Id"),
                                    AccountId = reader.GetInt32("AccountId"),
                                    SecurityId = reader.GetInt32("SecurityId"),
                                    TranTypeId = reader.GetInt32("TranTypeId"),
                                    TranDate = reader.GetDateTime("TranDate"),
                                    Quantity = reader.GetDecimal("Quantity"),
                                    Price = reader.GetDecimal("Price"),
                                    Fees = reader.IsDBNull("Fees") ? null : reader.GetDecimal("Fees"),
                                    MarketValue = reader.GetDecimal("MarketValue"),
                                    Description = reader.IsDBNull("Description") ? null : reader.GetString("Description"),
                                    IsOption = reader.GetBoolean("IsOption"),
                                    SecurityTicker = reader.IsDBNull("SecurityTicker") ? null : reader.GetString("SecurityTicker"),
                                    StrikePrice = reader.IsDBNull("StrikePrice") ? null : reader.GetDecimal("StrikePrice"),
                                    ExpiryDate = reader.IsDBNull("ExpiryDate") ? null : DateOnly.FromDateTime(reader.GetDateTime("ExpiryDate")),
                                    SecurityPrice = reader.IsDBNull("SecurityPrice") ? null : reader.GetDecimal("SecurityPrice"),
                                    AccountDescription = reader.IsDBNull("AccountDescription") ? null : reader.GetString("AccountDescription"),
                                    SecurityDescription = reader.IsDBNull("SecurityDescription") ? null : reader.GetString("SecurityDescription"),
                                    TranTypeDescription = reader.IsDBNull("TranTypeDescription") ? null : reader.GetString("TranTypeDescription"),
                                    AddOrSubtract = reader.IsDBNull("AddOrSubtract") ? "add" : reader.GetString("AddOrSubtract")
                                };
                                
                                securityTrans.Add(dto);
                            }
                        }
                    }
                }

                // Sorted newest first in memory whatever order the procedure used. The sort is
                // stable, so equal dates keep the procedure's order.
                return securityTrans.OrderByDescending(st => st.TranDate).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting security transactions for account {accountId}");
                return StatusCode(500, "An error occurred while retrieving security transactions");
            }
        }

        // POST: api/SecurityTran
        [HttpPost]
        [Consumes("application/json")]
        public async Task<ActionResult<SecurityTran>> CreateSecurityTran([FromBody] object data)
        {
            try
            {
                // The System.Text.Json formatter binds an object parameter as a JsonElement, whose
                // ToString returns the raw JSON text. That is what gets logged here and parsed
                // again below.
                _logger.LogInformation($"Received data: {data}");

                // Parse the data using JsonElement for flexible parsing
                var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(data.ToString() ?? "{}");
                
                // GetProperty is case-sensitive and throws KeyNotFoundException when the name is
                // absent, so a body using "AccountId" fails. GetInt32 throws when the value is not
                // a JSON number; for example, "5" in quotes fails. Either way the request ends as
                // a 500, not a 400.
                int accountId = jsonElement.GetProperty("accountId").GetInt32();
                int securityId = jsonElement.GetProperty("securityId").GetInt32();
                int tranTypeId = jsonElement.GetProperty("tranTypeId").GetInt32();
                // A JSON null makes GetString return null, so the current local time is formatted
                // and parsed back. DateTime.Parse follows the server's current culture, and a
                // value ending in Z or an offset is converted to local time.
                DateTime tranDate = DateTime.Parse(jsonElement.GetProperty("tranDate").GetString() ?? DateTime.Now.ToString());
                // GetDecimal needs a JSON number. A quoted "12.5" throws and the request returns
                // 500.
                decimal quantity = jsonElement.GetProperty("quantity").GetDecimal();
                decimal price = jsonElement.GetProperty("price").GetDecimal();
                // marketValue is taken as sent and is not derived from quantity and price here.
                decimal marketValue = jsonElement.GetProperty("marketValue").GetDecimal();
                
                // Optional properties
                string? description = null;
                // Each optional field follows one rule: absent or JSON null leaves the default,
                // while a present value of the wrong JSON type throws and returns 500.
                if (jsonElement.TryGetProperty("description", out var descriptionElement))
                {
                    if (!descriptionElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        description = descriptionElement.GetString();
                    }
                }
                
                // Fees stays null unless the body carries a number, and a null later becomes a SQL
                // NULL parameter.
                decimal? fees = null;
                if (jsonElement.TryGetProperty("fees", out var feesElement))
                {
                    if (!feesElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        fees = feesElement.GetDecimal();
                    }
                }
                
                // An absent or null isOption counts as false. A string such as "true" throws,
                // because GetBoolean needs a JSON boolean.
                bool isOption = false;
                if (jsonElement.TryGetProperty("isOption", out var isOptionElement))
                {
                    if (!isOptionElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        isOption = isOptionElement.GetBoolean();
                    }
                }
                
                // The ticker is copied as text with no trimming or validation.
                string? securityTicker = null;
                if (jsonElement.TryGetProperty("securityTicker", out var securityTickerElement))
                {
                    if (!securityTickerElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        securityTicker = securityTickerElement.GetString();
                    }
                }
                
                // strikePrice follows the same absent-or-null rule and remains null for ordinary
                // securities when omitted.
                decimal? strikePrice = null;
                if (jsonElement.TryGetProperty("strikePrice", out var strikePriceElement))
                {
                    if (!strikePriceElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        strikePrice = strikePriceElement.GetDecimal();
                    }
                }
                
                // expiryDate takes two checks: JSON null, then an empty string, and both leave it
                // null.
                DateOnly? expiryDate = null;
                if (jsonElement.TryGetProperty("expiryDate", out var expiryDateElement))
                {
                    if (!expiryDateElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        var expiryDateString = expiryDateElement.GetString();
                        if (!string.IsNullOrEmpty(expiryDateString))
                        {
                            // DateOnly.Parse uses the current culture and throws FormatException
                            // on text it cannot read, which ends as a 500.
                            expiryDate = DateOnly.Parse(expiryDateString);
                        }
                    }
                }
                
                // securityPrice is the last optional field and follows the same absent-or-null
                // rule.
                decimal? securityPrice = null;
                if (jsonElement.TryGetProperty("securityPrice", out var securityPriceElement))
                {
                    if (!securityPriceElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        securityPrice = securityPriceElement.GetDecimal();
                    }
                }

                // No validation happens between parsing and the insert; any range or reference
                // checks are left to the procedure and the database.
                _logger.LogInformation($"Creating security transaction via stored procedure");

                // Execute stored procedure with output parameter
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    // Opened on a new connection from the context's connection string, outside
                    // EF's change tracking.
                    await connection.OpenAsync();
                    using (var command = new SqlCommand("usp_InsertSecurityTran", connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // Each parameter name must match the procedure's declared parameter,
                        // because StoredProcedure commands bind by name.
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        command.Parameters.Add(new SqlParameter("@SecurityId", securityId));
                        command.Parameters.Add(new SqlParameter("@TranTypeId", tranTypeId));
                        command.Parameters.Add(new SqlParameter("@TranDate", tranDate));
                        command.Parameters.Add(new SqlParameter("@Quantity", quantity));
                        command.Parameters.Add(new SqlParameter("@Price", price));
                        // A nullable left as C# null would make SqlClient treat the parameter as
                        // not supplied. Substituting DBNull.Value sends an explicit SQL NULL
                        // instead.
                        command.Parameters.Add(new SqlParameter("@Fees", fees ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@MarketValue", marketValue));
                        command.Parameters.Add(new SqlParameter("@Description", description ?? (object)DBNull.Value));
                        // The parameter name uses a lowercase "is" and is passed exactly as
                        // written.
                        command.Parameters.Add(new SqlParameter("@isOption", isOption));
                        command.Parameters.Add(new SqlParameter("@SecurityTicker", securityTicker ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@StrikePrice", strikePrice ?? (object)DBNull.Value));
                        // DateOnly is widened to a DateTime at midnight (TimeOnly.MinValue) before
                        // binding, so the database receives a plain date-time value.
                        command.Parameters.Add(new SqlParameter("@ExpiryDate", expiryDate?.ToDateTime(TimeOnly.MinValue) ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@SecurityPrice", securityPrice ?? (object)DBNull.Value));
                        // Declared as an Int output parameter so the procedure can return the new
                        // row's key. Its Value is readable only after execution completes.
                        var outputParam = new SqlParameter("@Id", System.Data.SqlDbType.Int)
                        {
                            Direction = System.Data.ParameterDirection.Output
                        };
                        command.Parameters.Add(outputParam);
                        
                        // The rows-affected count is ignored, and only the output parameter is
                        // used.
                        await command.ExecuteNonQueryAsync();
                        
                        // The unboxing cast requires the procedure to assign @Id. A DBNull there
                        // throws InvalidCastException and ends in the 500 branch.
                        int newId = (int)outputParam.Value;
                        
                        // Get the created record
                        var securityTrans = await GetSecurityTransWithDescriptions();
                        // Reloads all transactions through EF so the response carries the same
                        // descriptions the GET endpoints return. If the new id is not in that set,
                        // createdRecord is null and the 201 body is empty.
                        var createdRecord = securityTrans.FirstOrDefault(st => st.Id == newId);
                        
                        // Returns 201 with a Location header built from the GetSecurityTran action
                        // and the new id.
                        return CreatedAtAction("GetSecurityTran", new { id = newId }, createdRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during parsing, insert or reload lands here. A failure in the reload
                // arrives after the insert has already run.
                _logger.LogError(ex, "Error creating security transaction");
                return StatusCode(500, "An error occurred while creating the security transaction");
            }
        }

        // PUT: api/SecurityTran/5
        [HttpPut("{id}")]
        [Consumes("application/json")]
        public async Task<IActionResult> UpdateSecurityTran(int id, [FromBody] object data)
        {
            try
            {
                // Logs the raw JSON text the same way the create action does.
                _logger.LogInformation($"Received update data: {data}");

                // Parse the data using JsonElement for flexible parsing
                var jsonElement = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(data.ToString() ?? "{}");
                
                // Existence is checked through EF before the body fields are read, so a missing
                // row returns 404 even when the body is malformed.
                var existingSecurityTran = await _context.SecurityTrans.FindAsync(id);
                if (existingSecurityTran == null)
                {
                    // This runs before the id comparison, so a missing row with a mismatched body
                    // id still gives 404.
                    return NotFound();
                }

                // Verify the ID in the body matches the route parameter
                if (jsonElement.TryGetProperty("id", out var idElement) && idElement.GetInt32() != id)
                {
                    // The body id is optional. When present, it must equal the route id; for
                    // example, PUT .../5 with "id": 6 returns 400. A non-numeric body id throws
                    // instead and returns 500.
                    return BadRequest("ID mismatch between URL and body");
                }

                // Extract properties from JsonElement
                int accountId = jsonElement.GetProperty("accountId").GetInt32();
                // Required and optional fields are extracted under the same rules as in
                // CreateSecurityTran: missing or mistyped values throw and end as a 500.
                int securityId = jsonElement.GetProperty("securityId").GetInt32();
                int tranTypeId = jsonElement.GetProperty("tranTypeId").GetInt32();
                // A JSON null tranDate again falls back to the current local time, so an update
                // can change the stored date to now.
                DateTime tranDate = DateTime.Parse(jsonElement.GetProperty("tranDate").GetString() ?? DateTime.Now.ToString());
                decimal quantity = jsonElement.GetProperty("quantity").GetDecimal();
                decimal price = jsonElement.GetProperty("price").GetDecimal();
                decimal marketValue = jsonElement.GetProperty("marketValue").GetDecimal();
                
                // Optional properties
                string? description = null;
                // Optional fields that are absent are not kept from the stored row; they are sent
                // as NULL or false.
                if (jsonElement.TryGetProperty("description", out var descriptionElement))
                {
                    if (!descriptionElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        description = descriptionElement.GetString();
                    }
                }
                
                decimal? fees = null;
                if (jsonElement.TryGetProperty("fees", out var feesElement))
                {
                    if (!feesElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        fees = feesElement.GetDecimal();
                    }
                }
                
                // Omitting isOption on update sends false and overwrites a stored true.
                bool isOption = false;
                if (jsonElement.TryGetProperty("isOption", out var isOptionElement))
                {
                    if (!isOptionElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        isOption = isOptionElement.GetBoolean();
                    }
                }
                
                string? securityTicker = null;
                if (jsonElement.TryGetProperty("securityTicker", out var securityTickerElement))
                {
                    if (!securityTickerElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        securityTicker = securityTickerElement.GetString();
                    }
                }
                
                decimal? strikePrice = null;
                if (jsonElement.TryGetProperty("strikePrice", out var strikePriceElement))
                {
                    if (!strikePriceElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        strikePrice = strikePriceElement.GetDecimal();
                    }
                }
                
                // Same null, empty-string and culture-dependent parse handling as in the create
                // action.
                DateOnly? expiryDate = null;
                if (jsonElement.TryGetProperty("expiryDate", out var expiryDateElement))
                {
                    if (!expiryDateElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        var expiryDateString = expiryDateElement.GetString();
                        if (!string.IsNullOrEmpty(expiryDateString))
                        {
                            expiryDate = DateOnly.Parse(expiryDateString);
                        }
                    }
                }
                
                decimal? securityPrice = null;
                if (jsonElement.TryGetProperty("securityPrice", out var securityPriceElement))
                {
                    if (!securityPriceElement.ValueKind.Equals(System.Text.Json.JsonValueKind.Null))
                    {
                        securityPrice = securityPriceElement.GetDecimal();
                    }
                }

                // The EF entity loaded above is used only for the existence check; it is never
                // modified or saved.
                _logger.LogInformation($"Updating security transaction via stored procedure: ID {id}");

                // Execute stored procedure
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    // A separate connection again, so the tracked entity in _context does not
                    // reflect the update afterwards.
                    await connection.OpenAsync();
                    using (var command = new SqlCommand("usp_UpdateSecurityTran", connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // @Id selects the row to overwrite, and the remaining parameters replace
                        // every field with the values parsed above.
                        command.Parameters.Add(new SqlParameter("@Id", id));
                        command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                        command.Parameters.Add(new SqlParameter("@SecurityId", securityId));
                        command.Parameters.Add(new SqlParameter("@TranTypeId", tranTypeId));
                        command.Parameters.Add(new SqlParameter("@TranDate", tranDate));
                        command.Parameters.Add(new SqlParameter("@Quantity", quantity));
                        command.Parameters.Add(new SqlParameter("@Price", price));
                        command.Parameters.Add(new SqlParameter("@Fees", fees ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@MarketValue", marketValue));
                        command.Parameters.Add(new SqlParameter("@Description", description ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@isOption", isOption));
                        command.Parameters.Add(new SqlParameter("@SecurityTicker", securityTicker ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@StrikePrice", strikePrice ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@ExpiryDate", expiryDate?.ToDateTime(TimeOnly.MinValue) ?? (object)DBNull.Value));
                        command.Parameters.Add(new SqlParameter("@SecurityPrice", securityPrice ?? (object)DBNull.Value));
                        
                        // The rows-affected count is discarded. If the row disappears between
                        // FindAsync and this call, the response is still 204.
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (DbUpdateConcurrencyException)
            {
                // SecurityTranExists queries the table again: a vanished row gives 404, otherwise
                // the exception is rethrown to the pipeline.
                if (!SecurityTranExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Errors other than concurrency failures, including JSON parsing errors, are
                // logged and mapped to 500.
                _logger.LogError(ex, $"Error updating security transaction {id}");
                return StatusCode(500, "An error occurred while updating the security transaction");
            }

            // This is reached only when the try block completes without returning.
            return NoContent();
        }

        // DELETE: api/SecurityTran/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteSecurityTran(int id)
        {
            try
            {
                // The EF lookup serves as the existence check, so a missing id gives 404 before
                // any delete runs.
                var securityTran = await _context.SecurityTrans.FindAsync(id);
                if (securityTran == null)
                {
                    return NotFound();
                }

                // The entity stays tracked but SaveChanges is never called, so EF issues no delete
                // of its own.
                _logger.LogInformation($"Deleting security transaction via stored procedure: ID {id}");
                
                // Execute stored procedure
                using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand("usp_DeleteSecurityTran", connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // Only the key is passed, and any related-row handling is left to the
                        // procedure.
                        command.Parameters.Add(new SqlParameter("@Id", id));
                        
                        // The affected-row count is not checked, so a concurrent removal still
                        // returns 204.
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error deleting security transaction {id}");
                return StatusCode(500, "An error occurred while deleting the security transaction");
            }

            // Reached only on success; both NotFound and 500 return earlier.
            return NoContent();
        }

        /// <summary>
        /// Each await finishes before the next starts, because a single DbContext does not allow
        /// concurrent operations. All four tables are read in full on every call, with no filtering
        /// in the database.
        /// </summary>
        private async Task<List<SecurityTranDTO>> GetSecurityTransWithDescriptions()
        {
            var securityTrans = await _context.SecurityTrans.ToListAsync();
            // A dictionary keyed by Id gives constant-time description lookups during mapping;
            // ToDictionaryAsync throws if two rows share a key.
            var accounts = await _context.Accounts.ToDictionaryAsync(a => a.Id, a => a.Description);
            var securities = await _context.Securities.ToDictionaryAsync(s => s.Id, s => s.Description);
            // An anonymous pair holds both fields, so one lookup can supply both the description
            // and the add/subtract flag.
            var tranTypes = await _context.TranTypes.ToDictionaryAsync(t => t.Id, t => new { Description = t.Description, AddOrSubtract = t.AddOrSubtract });

            // Mapping runs in memory over the loaded list. Fields are copied one-for-one, and only
            // the four description-type fields come from the lookups.
            return securityTrans.Select(st => new SecurityTranDTO
            {
                Id = st.Id,
                AccountId = st.AccountId,
                SecurityId = st.SecurityId,
                TranTypeId = st.TranTypeId,
                TranDate = st.TranDate,
                Quantity = st.Quantity,
                Price = st.Price,
                Fees = st.Fees,
                MarketValue = st.MarketValue,
                Description = st.Description,
                IsOption = st.IsOption,
                SecurityTicker = st.SecurityTicker,
                StrikePrice = st.StrikePrice,
                ExpiryDate = st.ExpiryDate,
                SecurityPrice = st.SecurityPrice,
                AccountDescription = accounts.TryGetValue(st.AccountId, out var accountDesc) ? accountDesc : "Unknown",
                SecurityDescription = securities.TryGetValue(st.SecurityId, out var securityDesc) ? securityDesc : "Unknown",
                TranTypeDescription = tranTypes.TryGetValue(st.TranTypeId, out var tranTypeDesc) ? tranTypeDesc.Description : "Unknown",
                AddOrSubtract = tranTypes.TryGetValue(st.TranTypeId, out var tranTypeInfo) ? tranTypeInfo.AddOrSubtract ?? "add" : "add"
            }).ToList();
        }

        /// <summary>
        /// A synchronous Any query hits the database directly, bypassing any entity already tracked
        /// by the context.
        /// </summary>
        private bool SecurityTranExists(int id)
        {
            return _context.SecurityTrans.Any(e => e.Id == id);
        }

        // GET: api/SecurityTran/SwapUtility/Securities/{accountId}
        [HttpGet("SwapUtility/Securities/{accountId}")]
        public async Task<ActionResult<IEnumerable<SecurityDTO>>> GetSecuritiesForSwapUtility(int accountId)
        {
            try
            {
                // Composed as one LINQ query and run by ToListAsync. The distinct security ids for
                // the account are inner-joined to Securities, so an id without a Securities row is
                // dropped. A null symbol or description becomes an empty string, and the list is
                // ordered by symbol.
                var securities = await _context.SecurityTrans
                    .Where(st => st.AccountId == accountId)
                    .Select(st => st.SecurityId)
                    .Distinct()
                    .Join(_context.Securities,
                          securityId => securityId,
                          security => security.Id,
                          (securityId, security) => new SecurityDTO
                          {
                              id = security.Id,
                              symbol = security.Symbol ?? "",
                              name = security.Description ?? ""
                          })
                    .OrderBy(s => s.symbol)
                    .ToListAsync();

                // An account with no transactions returns 200 with an empty list.
                return Ok(securities);
            }
            catch (Exception ex)
            {
                // A structured template, so accountId is logged as a named property rather than
                // baked into the text.
                _logger.LogError(ex, "Error getting securities for swap utility for account {accountId}", accountId);
                return StatusCode(500, "An error occurred while retrieving securities");
            }
        }

        // GET: api/SecurityTran/SwapUtility/Transactions/{accountId}?securityId={securityId}
        [HttpGet("SwapUtility/Transactions/{accountId}")]
        public async Task<ActionResult<IEnumerable<SecurityTranSwapDTO>>> GetSecurityTransForSwapUtility(int accountId, [FromQuery] int? securityId = null)
        {
            try
            {
                // Takes the context's own DbConnection and casts it to SqlConnection; the cast
                // yields null under another provider. The using declaration disposes it when the
                // method returns.
                using var connection = _context.Database.GetDbConnection() as SqlConnection;
                await connection!.OpenAsync();
                
                // The command runs on the context's connection, opened manually above.
                using var command = new SqlCommand("usp_SelectSecurityTransForSwapUtility", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@AccountId", SqlDbType.Int) { Value = accountId });
                // The explicit Int type keeps the parameter typed even when its value is DBNull.
                // When securityId is omitted, the procedure receives NULL and the filter is left
                // to the procedure.
                command.Parameters.Add(new SqlParameter("@SecurityId", SqlDbType.Int) { Value = securityId.HasValue ? securityId.Value : DBNull.Value });
                
                var transactions = new List<SecurityTranSwapDTO>();
                using var reader = await command.ExecuteReaderAsync();
                // Reads every row. Most NULL columns are mapped to "" or 0 so the client sees
                // non-null values, while the option columns (ticker, strike, expiry, security
                // price) stay null. The two flags treat NULL as false.
                while (await reader.ReadAsync())
                {
                    transactions.Add(new SecurityTranSwapDTO
                    {
                        Id = reader.GetInt32("Id"),
                        AccountId = reader.GetInt32("AccountId"),
                        SecurityId = reader.GetInt32("SecurityId"),
                        SecuritySymbol = reader.IsDBNull("SecuritySymbol") ? "" : reader.GetString("SecuritySymbol"),
                        SecurityDescription = reader.IsDBNull("SecurityDescription") ? "" : reader.GetString("SecurityDescription"),
                        TranTypeId = reader.GetInt32("TranTypeId"),
                        TranTypeMnemonic = reader.IsDBNull("TranTypeMnemonic") ? "" : reader.GetString("TranTypeMnemonic"),
                        TranTypeDescription = reader.IsDBNull("TranTypeDescription") ? "" : reader.GetString("TranTypeDescription"),
                        TranDate = reader.GetDateTime("TranDate"),
                        Quantity = reader.IsDBNull("Quantity") ? 0 : reader.GetDecimal("Quantity"),
                        Price = reader.IsDBNull("Price") ? 0 : reader.GetDecimal("Price"),
                        Fees = reader.IsDBNull("Fees") ? 0 : reader.GetDecimal("Fees"),
                        MarketValue = reader.IsDBNull("MarketValue") ? 0 : reader.GetDecimal("MarketValue"),
                        Description = reader.IsDBNull("Description") ? "" : reader.GetString("Description"),
                        IsOption = !reader.IsDBNull("isOption") && reader.GetBoolean("isOption"),
                        SecurityTicker = reader.IsDBNull("SecurityTicker") ? null : reader.GetString("SecurityTicker"),
                        StrikePrice = reader.IsDBNull("StrikePrice") ? null : reader.GetDecimal("StrikePrice"),
                        ExpiryDate = reader.IsDBNull("ExpiryDate") ? null : reader.GetDateTime("ExpiryDate"),
                        SecurityPrice = reader.IsDBNull("SecurityPrice") ? null : reader.GetDecimal("SecurityPrice"),
                        ImportEntry = !reader.IsDBNull("ImportEntry") && reader.GetBoolean("ImportEntry")
                    });
                }
                
                // Rows are returned in the order the procedure produced; there is no sort in
                // memory.
                return Ok(transactions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting security transactions for swap utility for account {accountId}, security {securityId}", accountId, securityId);
                return StatusCode(500, "An error occurred while retrieving security transactions");
            }
        }

        // POST: api/SecurityTran/SwapUtility/Swap/{id}
        [HttpPost("SwapUtility/Swap/{id}")]
        public async Task<ActionResult<SecurityTranDTO>> SwapPriceQuantity(int id, [FromQuery] bool recalculateMarketValue = true)
        {
            try
            {
                // Same connection handling as the swap-utility transaction listing.
                using var connection = _context.Database.GetDbConnection() as SqlConnection;
                await connection!.OpenAsync();
                
                using var command = new SqlCommand("usp_SwapPriceQuantityForSecurityTran", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = id });
                // Sent as a SQL bit. The query flag defaults to true when the caller omits it.
                command.Parameters.Add(new SqlParameter("@RecalculateMarketValue", SqlDbType.Bit) { Value = recalculateMarketValue });
                
                SecurityTranDTO? updatedTran = null;
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read and treated as the updated transaction. The DTO is
                // filled partly: option fields and description lookups keep their defaults, and
                // NULL numbers become 0.
                if (await reader.ReadAsync())
                {
                    updatedTran = new SecurityTranDTO
                    {
                        Id = reader.GetInt32("Id"),
                        AccountId = reader.GetInt32("AccountId"),
                        SecurityId = reader.GetInt32("SecurityId"),
                        TranTypeId = reader.GetInt32("TranTypeId"),
                        TranDate = reader.GetDateTime("TranDate"),
                        Quantity = reader.IsDBNull("Quantity") ? 0 : reader.GetDecimal("Quantity"),
                        Price = reader.IsDBNull("Price") ? 0 : reader.GetDecimal("Price"),
                        Fees = reader.IsDBNull("Fees") ? 0 : reader.GetDecimal("Fees"),
                        MarketValue = reader.IsDBNull("MarketValue") ? 0 : reader.GetDecimal("MarketValue"),
                        Description = reader.IsDBNull("Description") ? "" : reader.GetString("Description")
                    };
                }
                
                if (updatedTran == null)
                {
                    // No returned row is taken to mean that the id does not exist.
                    return NotFound($"SecurityTran with ID {id} not found");
                }
                
                return Ok(updatedTran);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error swapping price/quantity for SecurityTran {id}", id);
                // Appends the exception message to the response, as the Summary endpoint does.
                return StatusCode(500, "An error occurred while swapping price and quantity: " + ex.Message);
            }
        }
    }
}
