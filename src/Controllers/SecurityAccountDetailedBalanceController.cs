/*
 * Serves a GET endpoint that returns the detailed balance rows of one security account on one
 * report date. The date text is parsed first, then a stored procedure is run over a raw ADO.NET
 * connection. That connection is built from the Entity Framework context's connection string. Each
 * result row is mapped by column name into a SecurityAccountDetailedBalanceItem, and the list is
 * returned as-is. Any exception is logged and turned into a 500 response.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;
using System.Data;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers;

/// <summary>
/// The [controller] token resolves to the class name without its suffix, so the full route is
/// api/SecurityAccountDetailedBalance/{accountId}/{reportDate}.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class SecurityAccountDetailedBalanceController : ControllerBase
{
    /// <summary>
    /// The context is used only to supply a connection string; no Entity Framework query runs here.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<SecurityAccountDetailedBalanceController> _logger;

    public SecurityAccountDetailedBalanceController(ApplicationDbContext context, ILogger<SecurityAccountDetailedBalanceController> logger)
    {
        _context = context;
        _logger = logger;
    }

    [HttpGet("{accountId}/{reportDate}")]
    public async Task<ActionResult<IEnumerable<SecurityAccountDetailedBalanceItem>>> GetSecurityAccountDetailedBalance(int accountId, string reportDate)
    {
        try
        {
            _logger.LogInformation($"Fetching SecurityAccountDetailedBalance for AccountId: {accountId}, ReportDate: {reportDate}");
            
            // Convert string reportDate to DateTime
            if (!DateTime.TryParse(reportDate, out DateTime parsedReportDate))
            {
                _logger.LogWarning($"Invalid date format: {reportDate}");
                // A date that cannot be parsed ends the request with 400 before any database work.
                return BadRequest("Invalid date format. Please use YYYY-MM-DD format.");
            }

            var balanceItems = new List<SecurityAccountDetailedBalanceItem>();
            
            // The new connection is separate from the context's own connection and is closed when
            // the using block ends.
            using (var connection = new SqlConnection(_context.Database.GetConnectionString()))
            {
                await connection.OpenAsync();
                using (var command = new SqlCommand("usp_GetSecurityAccountDetailedBalance", connection))
                {
                    // Setting StoredProcedure makes the text run as a procedure name, with the
                    // parameters below bound by name.
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@AccountId", accountId));
                    // The parsed DateTime is sent, not the raw route text, so the database
                    // receives a typed date value.
                    command.Parameters.Add(new SqlParameter("@ReportDate", parsedReportDate));

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Only SecurityId, Quantity and Price are checked for DBNull and
                            // become null. A NULL in any other column makes its typed getter
                            // throw, which the catch below turns into a 500.
                            var balanceItem = new SecurityAccountDetailedBalanceItem
                            {
                                RowType = reader.GetString(reader.GetOrdinal("RowType")),
                                SecurityId = reader.IsDBNull(reader.GetOrdinal("SecurityId")) ? null : reader.GetInt32(reader.GetOrdinal("SecurityId")),
                                Symbol = reader.GetString(reader.GetOrdinal("Symbol")),
                                SecurityDescription = reader.GetString(reader.GetOrdinal("SecurityDescription")),
                                Quantity = reader.IsDBNull(reader.GetOrdinal("Quantity")) ? null : reader.GetDecimal(reader.GetOrdinal("Quantity")),
                                PriceDate = reader.GetDateTime(reader.GetOrdinal("PriceDate")),
                                Price = reader.IsDBNull(reader.GetOrdinal("Price")) ? null : reader.GetDecimal(reader.GetOrdinal("Price")),
                                MarketValue = reader.GetDecimal(reader.GetOrdinal("MarketValue")),
                                PercentageOfTotal = reader.GetDecimal(reader.GetOrdinal("PercentageOfTotal")),
                                TotalMarketValue = reader.GetDecimal(reader.GetOrdinal("TotalMarketValue"))
                            };
                            balanceItems.Add(balanceItem);
                        }
                    }
                }
            }
            _logger.LogInformation($"Successfully retrieved {balanceItems.Count} balance items for AccountId: {accountId}, ReportDate: {reportDate}");
            // No rows still gives 200 with an empty list; the List converts implicitly to the
            // ActionResult.
            return balanceItems;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error fetching SecurityAccountDetailedBalance for AccountId: {accountId}, ReportDate: {reportDate}");
            // The exception message is appended to the fixed text of the 500 response body.
            return StatusCode(500, "An error occurred while fetching the balance report: " + ex.Message);
        }
    }
} 
