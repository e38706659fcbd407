/*
 * Exposes HTTP endpoints that run tax-lot batch stored procedures and report how well tax lots
 * line up with positions and transactions. Each POST action takes an optional account and security
 * id from the query string and turns a missing value into a database NULL. It runs one EXEC
 * through the EF Core context and answers 200 when no exception is thrown, or 500 with the
 * exception text. The GET actions run inline SQL over Position, TaxLot, SecurityTran,
 * TaxLotDisposition and OpeningTaxLot and map the rows to DTOs. The injected context and logger
 * are the only state the actions share.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name minus "Controller", so the actions sit
    /// under api/TaxLotBatch. With [ApiController], simple parameters such as int? and bool bind
    /// from the query string by default.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class TaxLotBatchController : ControllerBase
    {
        /// <summary>
        /// The EF Core context supplies the database connection for every procedure call and raw
        /// query in this class. It is only used through its Database facade, never through entity
        /// sets.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Receives a start message, a success message and any caught exception for each action.
        /// </summary>
        private readonly ILogger<TaxLotBatchController> _logger;

        /// <summary>
        /// Both dependencies come from the ASP.NET Core service container, which creates the
        /// controller once per request.
        /// </summary>
        public TaxLotBatchController(ApplicationDbContext context, ILogger<TaxLotBatchController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// POST api/TaxLotBatch/convert-opening-taxlots runs usp_ConvertOpeningTaxLotsToTaxLots.
        /// Leaving out either query value sends NULL for that procedure parameter. How the
        /// procedure treats NULL is up to the procedure.
        /// </summary>
        [HttpPost("convert-opening-taxlots")]
        public async Task<IActionResult> ConvertOpeningTaxLots(int? accountId = null, int? securityId = null)
        {
            // Any exception from building parameters or from the database ends in the catch block
            // below, so the caller gets a 500 response, never an unhandled error.
            try
            {
                _logger.LogInformation($"Starting opening tax lot conversion for AccountId: {accountId}, SecurityId: {securityId}");
                
                // The cast to object is needed because ?? must yield one type from int? and
                // DBNull. DBNull.Value, not a C# null, is used because a SqlParameter whose Value
                // is null is treated as not supplied, and the command then fails.
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                // EXEC passes arguments by position, so the order of the placeholders must match
                // the order of the procedure's declared parameters. The names here only link each
                // placeholder to its SqlParameter.
                var sql = @"EXEC usp_ConvertOpeningTaxLotsToTaxLots @AccountId, @SecurityId";
                // The affected-row count that ExecuteSqlRawAsync returns is discarded. Success
                // means only that the procedure raised no error.
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed opening tax lot conversion");
                // The response echoes the filter values as received, so an omitted id appears as
                // null in the JSON.
                return Ok(new { Message = "Opening tax lots converted to tax lot records successfully", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting opening tax lots: " + ex.Message);
                // The exception message is copied into Details, so database error text reaches the
                // HTTP client.
                return StatusCode(500, new { Error = "An error occurred while converting opening tax lots", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST create-placeholder-taxlots runs usp_CreatePlaceholderTaxLots with the same two
        /// nullable filters. Its parameter handling and error path match the conversion action
        /// above.
        /// </summary>
        [HttpPost("create-placeholder-taxlots")]
        public async Task<IActionResult> CreatePlaceholderTaxLots(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting placeholder tax lot creation for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_CreatePlaceholderTaxLots @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed placeholder tax lot creation");
                return Ok(new { Message = "Placeholder tax lots created successfully", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating placeholder tax lots: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while creating placeholder tax lots", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST process-historical-buys-avgcost runs usp_ProcessHistoricalBuysWithAverageCost. Only
        /// the procedure name and the message text set it apart from the plain buy-processing
        /// action further down.
        /// </summary>
        [HttpPost("process-historical-buys-avgcost")]
        public async Task<IActionResult> ProcessHistoricalBuysWithAverageCost(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting historical buy transaction processing (Average Cost) for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_ProcessHistoricalBuysWithAverageCost @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed historical buy transaction processing (Average Cost)");
                return Ok(new { Message = "Historical buy transactions processed with average cost method", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing historical buy transactions (Average Cost): " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while processing historical buy transactions", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST process-historical-sells-avgcost runs usp_ProcessHistoricalSellsWithAverageCost,
        /// the sell counterpart of the average-cost buy action, with the same two filters.
        /// </summary>
        [HttpPost("process-historical-sells-avgcost")]
        public async Task<IActionResult> ProcessHistoricalSellsWithAverageCost(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting historical sell transaction processing (Average Cost) for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_ProcessHistoricalSellsWithAverageCost @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed historical sell transaction processing (Average Cost)");
                return Ok(new { Message = "Historical sell transactions processed with average cost method", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing historical sell transactions (Average Cost): " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while processing historical sell transactions", Details = ex.Message });
            }
        }

        /// <summary>
        /// The route says buys, but this action runs usp_ProcessHistoricalSecurityTrans. The method
        /// name follows the procedure, while the log and response texts speak of buys.
        /// </summary>
        [HttpPost("process-historical-buys")]
        public async Task<IActionResult> ProcessHistoricalSecurityTrans(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting historical buy transaction processing for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_ProcessHistoricalSecurityTrans @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed historical buy transaction processing");
                return Ok(new { Message = "Historical buy transactions processed successfully", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing historical buy transactions: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while processing historical buy transactions", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST process-historical-sells runs usp_ProcessHistoricalSellTransactions. The
        /// non-average-cost variant and the FIFO label only appear together in ProcessAllPhases.
        /// </summary>
        [HttpPost("process-historical-sells")]
        public async Task<IActionResult> ProcessHistoricalSellTransactions(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting historical sell transaction processing for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_ProcessHistoricalSellTransactions @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed historical sell transaction processing");
                return Ok(new { Message = "Historical sell transactions processed successfully", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing historical sell transactions: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while processing historical sell transactions", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST reconcile-with-positions runs usp_ReconcileTaxLotsWithPositions for the given
        /// filters and returns a fixed success message.
        /// </summary>
        [HttpPost("reconcile-with-positions")]
        public async Task<IActionResult> ReconcileTaxLotsWithPositions(int? accountId = null, int? securityId = null)
        {
            try
            {
                _logger.LogInformation($"Starting tax lot reconciliation for AccountId: {accountId}, SecurityId: {securityId}");
                
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                var sql = @"EXEC usp_ReconcileTaxLotsWithPositions @AccountId, @SecurityId";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed tax lot reconciliation");
                return Ok(new { Message = "Tax lots reconciled with positions successfully", AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reconciling tax lots with positions: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while reconciling tax lots with positions", Details = ex.Message });
            }
        }


        /// <summary>
        /// This action adds a third argument, validationOnly, which defaults to false when the
        /// query omits it. It is passed as a plain bool, so it is never NULL.
        /// </summary>
        [HttpPost("update-placeholders-from-positions")]
        public async Task<IActionResult> UpdatePlaceholderTaxLotsFromPositions(int? accountId = null, int? securityId = null, bool validationOnly = false)
        {
            try
            {
                _logger.LogInformation($"Starting placeholder tax lot update from positions for AccountId: {accountId}, SecurityId: {securityId}, ValidationOnly: {validationOnly}");
                
                // A bool value makes SqlClient infer a bit parameter: true becomes 1 and false
                // becomes 0.
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value),
                    new SqlParameter("@ValidationOnly", validationOnly)
                };

                // @ValidationOnly comes third, so the procedure's third declared parameter must be
                // the flag.
                var sql = @"EXEC usp_UpdatePlaceholderTaxLotsFromPositions @AccountId, @SecurityId, @ValidationOnly";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                _logger.LogInformation("Successfully completed placeholder tax lot update from positions");
                // Only the message text depends on the flag. With validationOnly=true the reply
                // reads "Position-taxlot validation completed"; otherwise it reports an update.
                // Either way the flag is echoed back.
                return Ok(new { 
                    Message = validationOnly ? "Position-taxlot validation completed" : "Placeholder tax lots updated from positions successfully", 
                    AccountId = accountId, 
                    SecurityId = securityId, 
                    ValidationOnly = validationOnly
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating placeholder tax lots from positions: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while updating placeholder tax lots from positions", Details = ex.Message });
            }
        }

        /// <summary>
        /// POST process-all-phases hands the whole run to usp_ProcessAllTaxLotPhases in one call.
        /// includeReconciliation and useAverageCost both default to true, so a request with no
        /// query values runs with reconciliation and average cost.
        /// </summary>
        [HttpPost("process-all-phases")]
        public async Task<IActionResult> ProcessAllPhases(int? accountId = null, int? securityId = null, bool includeReconciliation = true, bool useAverageCost = true)
        {
            try
            {
                _logger.LogInformation($"Starting complete tax lot processing (with opening balance integration) for AccountId: {accountId}, SecurityId: {securityId}, Average Cost: {useAverageCost}");
                
                // Four positional arguments go to the procedure. The two flags are bit values, and
                // the ids may be NULL.
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value),
                    new SqlParameter("@IncludeReconciliation", includeReconciliation),
                    new SqlParameter("@UseAverageCost", useAverageCost)
                };

                var sql = @"EXEC usp_ProcessAllTaxLotPhases @AccountId, @SecurityId, @IncludeReconciliation, @UseAverageCost";
                await _context.Database.ExecuteSqlRawAsync(sql, parameters);

                // The label is derived from the flag alone. useAverageCost=true gives "Average
                // Cost" and false gives "FIFO". It is used only in the log and the response, not
                // sent to the database.
                var costMethod = useAverageCost ? "Average Cost" : "FIFO";
                _logger.LogInformation($"Successfully completed all tax lot processing phases using {costMethod} method");
                // The Phases list is built here from the two flags, not read back from the
                // procedure. With includeReconciliation=false and useAverageCost=false, the
                // entries read "... (FIFO)" for phases 1 and 2 and "Phase 3: Reconciliation
                // skipped".
                return Ok(new 
                { 
                    Message = $"All tax lot processing phases completed successfully using {costMethod} method", 
                    AccountId = accountId, 
                    SecurityId = securityId,
                    IncludeReconciliation = includeReconciliation,
                    UseAverageCost = useAverageCost,
                    CostingMethod = costMethod,
                    Phases = new[] {
                        "Phase 0: Opening tax lots converted to tax lot records",
                        $"Phase 1: Historical buy transactions processed ({costMethod})",
                        $"Phase 2: Historical sell transactions processed ({costMethod})",
                        includeReconciliation ? "Phase 3: Reconciliation completed" : "Phase 3: Reconciliation skipped"
                    }
                });
            }
            catch (Exception ex)
            {
                // Unlike the other error replies, this one also echoes the filters, so a caller
                // can tell which account and security the failed run was for.
                _logger.LogError(ex, "Error in complete tax lot processing: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred during tax lot processing", Details = ex.Message, AccountId = accountId, SecurityId = securityId });
            }
        }

        // Private helper methods
        private async Task CreatePlaceholderTaxLotsInternal(int? accountId, int? securityId)
        {
            // Builds the same nullable parameter pair as the public actions and runs
            // usp_CreatePlaceholderTaxLots. It does no logging and no exception handling, so
            // failures propagate to the caller.
            var parameters = new[]
            {
                new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
            };

            // The argument order here must match the procedure's parameter order, as with the
            // public actions.
            var sql = @"EXEC usp_CreatePlaceholderTaxLots @AccountId, @SecurityId";
            await _context.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        /// <summary>
        /// Runs usp_ProcessHistoricalSecurityTrans with the two filters. Any exception is left to
        /// the caller.
        /// </summary>
        private async Task ProcessHistoricalSecurityTransInternal(int? accountId, int? securityId)
        {
            var parameters = new[]
            {
                new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
            };

            var sql = @"EXEC usp_ProcessHistoricalSecurityTrans @AccountId, @SecurityId";
            await _context.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        /// <summary>
        /// Runs usp_ProcessHistoricalSellTransactions with the two filters and lets exceptions
        /// propagate.
        /// </summary>
        private async Task ProcessHistoricalSellTransactionsInternal(int? accountId, int? securityId)
        {
            var parameters = new[]
            {
                new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
            };

            var sql = @"EXEC usp_ProcessHistoricalSellTransactions @AccountId, @SecurityId";
            await _context.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        /// <summary>
        /// Runs usp_ReconcileTaxLotsWithPositions with the two filters and lets exceptions
        /// propagate.
        /// </summary>
        private async Task ReconcileTaxLotsWithPositionsInternal(int? accountId, int? securityId)
        {
            var parameters = new[]
            {
                new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
            };

            var sql = @"EXEC usp_ReconcileTaxLotsWithPositions @AccountId, @SecurityId";
            await _context.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        // Additional utility endpoints
        [HttpGet("validation-status")]
        public async Task<IActionResult> GetValidationStatus(int? accountId = null, int? securityId = null)
        {
            // GET validation-status lists, for each held position, how its quantity compares with
            // the remaining quantity of its active tax lots.
            try
            {
                // Only positions with Quantity > 0 whose account and security rows exist are
                // listed, because of the filter and the inner joins. Tax lots are summed per
                // account and security over the Open, Partial and Placeholder statuses only. A
                // position with no such lots gets zeros from ISNULL. The status test is exact
                // equality with no tolerance. For example, a position of 100 with an Open lot of
                // 60 and a Placeholder lot of 40 gives Total 100, Placeholder 40, Detailed 60 and
                // 'Synchronized'. A NULL filter matches every row through the "IS NULL OR" form.
                var sql = @"
                    SELECT 
                        p.AccountId,
                        a.Description as AccountName,
                        p.SecurityId,
                        s.Symbol as SecuritySymbol,
                        p.Quantity as PositionQuantity,
                        ISNULL(tl.TotalTaxLotQuantity, 0) as TotalTaxLotQuantity,
                        ISNULL(tl.PlaceholderQuantity, 0) as PlaceholderQuantity,
                        ISNULL(tl.DetailedQuantity, 0) as DetailedQuantity,
                        CASE 
                            WHEN p.Quantity = ISNULL(tl.TotalTaxLotQuantity, 0) THEN 'Synchronized'
                            ELSE 'Out of Sync'
                        END as Status
                    FROM Position p
                    INNER JOIN Account a ON p.AccountId = a.Id
                    INNER JOIN Security s ON p.SecurityId = s.Id
                    LEFT JOIN (
                        SELECT 
                            AccountId,
                            SecurityId,
                            SUM(RemainingQuantity) as TotalTaxLotQuantity,
                            SUM(CASE WHEN Status IN ('Placeholder') THEN RemainingQuantity ELSE 0 END) as PlaceholderQuantity,
                            SUM(CASE WHEN Status IN ('Open', 'Partial') THEN RemainingQuantity ELSE 0 END) as DetailedQuantity
                        FROM TaxLot
                        WHERE Status IN ('Open', 'Partial', 'Placeholder')
                        GROUP BY AccountId, SecurityId
                    ) tl ON p.AccountId = tl.AccountId AND p.SecurityId = tl.SecurityId
                    WHERE p.Quantity > 0
                      AND (@AccountId IS NULL OR p.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR p.SecurityId = @SecurityId)
                    ORDER BY a.Description, s.Symbol";

                // The same @AccountId and @SecurityId names appear inside the SQL text, so these
                // parameters bind by name. Each is used twice in the IS NULL OR test.
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                // SqlQueryRaw maps each result column to the DTO property with the same name. The
                // column aliases in the SQL must therefore keep matching
                // TaxLotValidationStatusDto's property names.
                var result = await _context.Database
                    .SqlQueryRaw<TaxLotValidationStatusDto>(sql, parameters)
                    .ToListAsync();

                // The rows come back in the query's order, sorted by account description and then
                // by security symbol.
                return Ok(new { ValidationStatus = result, AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting validation status: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while getting validation status", Details = ex.Message });
            }
        }

        /// <summary>
        /// GET status runs the same query as validation-status and returns it under the same
        /// ValidationStatus key. Only its log and error texts differ.
        /// </summary>
        [HttpGet("status")]
        public async Task<IActionResult> GetTaxLotStatus(int? accountId = null, int? securityId = null)
        {
            try
            {
                // The SQL text matches validation-status exactly, so a change to one query needs
                // the same change here to keep the two endpoints in step.
                var sql = @"
                    SELECT 
                        p.AccountId,
                        a.Description as AccountName,
                        p.SecurityId,
                        s.Symbol as SecuritySymbol,
                        p.Quantity as PositionQuantity,
                        ISNULL(tl.TotalTaxLotQuantity, 0) as TotalTaxLotQuantity,
                        ISNULL(tl.PlaceholderQuantity, 0) as PlaceholderQuantity,
                        ISNULL(tl.DetailedQuantity, 0) as DetailedQuantity,
                        CASE 
                            WHEN p.Quantity = ISNULL(tl.TotalTaxLotQuantity, 0) THEN 'Synchronized'
                            ELSE 'Out of Sync'
                        END as Status
                    FROM Position p
                    INNER JOIN Account a ON p.AccountId = a.Id
                    INNER JOIN Security s ON p.SecurityId = s.Id
                    LEFT JOIN (
                        SELECT 
                            AccountId,
                            SecurityId,
                            SUM(RemainingQuantity) as TotalTaxLotQuantity,
                            SUM(CASE WHEN Status IN ('Placeholder') THEN RemainingQuantity ELSE 0 END) as PlaceholderQuantity,
                            SUM(CASE WHEN Status IN ('Open', 'Partial') THEN RemainingQuantity ELSE 0 END) as DetailedQuantity
                        FROM TaxLot
                        WHERE Status IN ('Open', 'Partial', 'Placeholder')
                        GROUP BY AccountId, SecurityId
                    ) tl ON p.AccountId = tl.AccountId AND p.SecurityId = tl.SecurityId
                    WHERE p.Quantity > 0
                      AND (@AccountId IS NULL OR p.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR p.SecurityId = @SecurityId)
                    ORDER BY a.Description, s.Symbol";

                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                // The rows are mapped by column name into the same DTO type as validation-status.
                var result = await _context.Database
                    .SqlQueryRaw<TaxLotValidationStatusDto>(sql, parameters)
                    .ToListAsync();

                return Ok(new { ValidationStatus = result, AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting tax lot status: " + ex.Message);
                return StatusCode(500, new { Error = "An error occurred while getting tax lot status", Details = ex.Message });
            }
        }

        /// <summary>
        /// GET processing-stats returns one row of counts showing how much of each batch stage has
        /// been applied for the given filters.
        /// </summary>
        [HttpGet("processing-stats")]
        public async Task<IActionResult> GetProcessingStatistics(int? accountId = null, int? securityId = null)
        {
            try
            {
                // The batch fills local variables, then returns them in a single SELECT. Buys are
                // TranType mnemonics 'B' and 'DI', and one counts as processed when a TaxLot
                // references its SecurityTran id. Sells use mnemonic 'S', and COUNT(DISTINCT) over
                // the disposition link ignores NULLs. For example, three sells, where one has two
                // dispositions, one has one and one has none, give 3 total, 2 processed and 1
                // pending. An opening lot counts as converted when a TaxLot with AcquisitionMethod
                // 'Opening Balance' exists for the same account and security with a quantity
                // within 0.001, so an opening lot of 50 matches a lot of 50.0004.
                var sql = @"
                    -- Count Buy and Dividend Reinvestment transactions (both create tax lots)
                    DECLARE @TotalBuyTrans int;
                    DECLARE @BuysWithTaxLots int;
                    DECLARE @BuysWithoutTaxLots int;
                    DECLARE @TotalSellTrans int;
                    DECLARE @SellsProcessed int;
                    DECLARE @SellsUnprocessed int;
                    DECLARE @TotalOpeningTaxLots int;
                    DECLARE @OpeningLotsConverted int;
                    
                    -- Buy and Dividend Reinvestment transaction stats (both create tax lots)
                    SELECT 
                        @TotalBuyTrans = COUNT(*),
                        @BuysWithTaxLots = SUM(CASE WHEN tl.Id IS NOT NULL THEN 1 ELSE 0 END),
                        @BuysWithoutTaxLots = SUM(CASE WHEN tl.Id IS NULL THEN 1 ELSE 0 END)
                    FROM SecurityTran st
                    INNER JOIN TranType tt ON st.TranTypeId = tt.Id
                    LEFT JOIN TaxLot tl ON tl.SecurityTranId = st.Id
                    WHERE tt.Mnemonic IN ('B', 'DI')
                      AND (@AccountId IS NULL OR st.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId);
                    
                    -- Sell transaction stats (sells that have dispositions)
                    SELECT 
                        @TotalSellTrans = COUNT(DISTINCT st.Id),
                        @SellsProcessed = COUNT(DISTINCT tld.SecurityTranId)
                    FROM SecurityTran st
                    INNER JOIN TranType tt ON st.TranTypeId = tt.Id
                    LEFT JOIN TaxLotDisposition tld ON tld.SecurityTranId = st.Id
                    WHERE tt.Mnemonic = 'S'
                      AND (@AccountId IS NULL OR st.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR st.SecurityId = @SecurityId);
                    
                    SET @SellsUnprocessed = @TotalSellTrans - ISNULL(@SellsProcessed, 0);
                    
                    -- Opening tax lot stats
                    SELECT 
                        @TotalOpeningTaxLots = COUNT(*)
                    FROM OpeningTaxLot otl
                    WHERE (@AccountId IS NULL OR otl.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR otl.SecurityId = @SecurityId);

                    SELECT 
                        @OpeningLotsConverted = COUNT(*)
                    FROM OpeningTaxLot otl
                    WHERE (@AccountId IS NULL OR otl.AccountId = @AccountId)
                      AND (@SecurityId IS NULL OR otl.SecurityId = @SecurityId)
                      AND EXISTS (
                                SELECT 1 FROM TaxLot tl 
                                WHERE tl.AccountId = otl.AccountId 
                                  AND tl.SecurityId = otl.SecurityId 
                                  AND tl.AcquisitionMethod = 'Opening Balance'
                                  AND ABS(tl.Quantity - otl.OpeningQuantity) < 0.001
                            );
                    
                    -- Return results
                    SELECT 
                        @TotalBuyTrans AS TotalBuyTransactions,
                        @BuysWithTaxLots AS BuyTransactionsProcessed,
                        @BuysWithoutTaxLots AS BuyTransactionsPending,
                        @TotalSellTrans AS TotalSellTransactions,
                        ISNULL(@SellsProcessed, 0) AS SellTransactionsProcessed,
                        @SellsUnprocessed AS SellTransactionsPending,
                        @TotalOpeningTaxLots AS TotalOpeningTaxLots,
                        ISNULL(@OpeningLotsConverted, 0) AS OpeningTaxLotsConverted,
                        @TotalOpeningTaxLots - ISNULL(@OpeningLotsConverted, 0) AS OpeningTaxLotsPending;";

                // These parameters bind by name to every @AccountId and @SecurityId reference in
                // the batch. A NULL value lifts that filter in every block.
                var parameters = new[]
                {
                    new SqlParameter("@AccountId", accountId ?? (object)DBNull.Value),
                    new SqlParameter("@SecurityId", securityId ?? (object)DBNull.Value)
                };

                // The batch ends in exactly one result SELECT, so FirstOrDefault takes that single
                // row. Result columns map onto ProcessingStatisticsDto by their aliases.
                var result = (await _context.Database
                    .SqlQueryRaw<ProcessingStatisticsDto>(sql, parameters)
                    .ToListAsync()).FirstOrDefault();

                // Statistics holds the single mapped row, or null if the query returned no row.
                return Ok(new { Statistics = result, AccountId = accountId, SecurityId = securityId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting processing statistics: " + ex.Message);
                // As elsewhere, the database error text is returned to the client in Details.
                return StatusCode(500, new { Error = "An error occurred while getting processing statistics", Details = ex.Message });
            }
        }
    }
}
