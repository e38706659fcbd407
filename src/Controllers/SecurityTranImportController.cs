/*
 * Stages brokerage transaction records in a database buffer table through stored procedures, and
 * lets a client preprocess, read back and clear that buffer over HTTP. The import endpoint runs
 * the clear procedure and then inserts each record inside one database transaction, so a failure
 * leaves the buffer as it was before the request. The preprocess, read and clear endpoints each
 * run as their own request against the same shared buffer table. That table is the only state
 * passed between calls, and the steps are meant to run in order: import, preprocess with a
 * portfolio id, then read or clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    /// <summary>
    /// Flat shape for a security transaction: numeric keys for account, security and transaction
    /// type, plus display text and amounts. The nullable strike price, expiry date and security
    /// price sit beside IsOption for option rows.
    /// </summary>
    public class SecurityTranSwapDTO
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public int SecurityId { get; set; }
        public int TranTypeId { get; set; }
        public DateTime TranDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Fees { get; set; }
        public decimal MarketValue { get; set; }
        public bool IsOption { get; set; }
        /// <summary>
        /// String properties start as empty strings, so a new instance serializes them as "" rather
        /// than null unless they are set to null later.
        /// </summary>
        public string SecuritySymbol { get; set; } = "";
        public string SecurityDescription { get; set; } = "";
        public string TranTypeMnemonic { get; set; } = "";
        public string TranTypeDescription { get; set; } = "";
        public string Description { get; set; } = "";
        public string SecurityTicker { get; set; } = "";
        public decimal? StrikePrice { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal? SecurityPrice { get; set; }
        public bool ImportEntry { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    public class SecurityTranImportController : ControllerBase
    {
        /// <summary>
        /// One context serves both the raw stored-procedure calls and the LINQ buffer queries, so
        /// both act on the same database connection and transaction scope within a request.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<SecurityTranImportController> _logger;

        /// <summary>
        /// Both dependencies come from ASP.NET Core dependency injection; the constructor only
        /// stores them.
        /// </summary>
        public SecurityTranImportController(ApplicationDbContext context, ILogger<SecurityTranImportController> logger)
        {
            _context = context;
            _logger = logger;
        }
        
        /// <summary>
        /// Replaces the buffer contents with the posted batch. It makes one clear call and then one
        /// insert round trip per record, all inside a single database transaction, and returns 200
        /// with the record count or 500 with the exception message.
        /// </summary>
        [HttpPost("import")]
        public async Task<IActionResult> ImportSecurityTransactions([FromBody] List<SecurityTranImportBuffer> transactions)
        {
            // An empty or missing list is rejected with 400 before any database work, so the
            // existing buffer is left untouched.
            if (transactions == null || !transactions.Any())
            {
                return BadRequest("No transactions provided for import");
            }

            // The transaction is declared with using inside the try. If any step throws, it is
            // disposed without a commit as control leaves the try block, and that rolls back the
            // clear and every insert already made.
            try
            {
                // Start a transaction
                using var transaction = await _context.Database.BeginTransactionAsync();
                
                // Clear the buffer table first
                await _context.Database.ExecuteSqlRawAsync("EXEC ClearSecurityTranImportBuffer");
                
                // Process each transaction to insert into the buffer
                foreach (var txn in transactions)
                {
                    // Reference-type fields use "value ?? (object)DBNull.Value". Nullable value
                    // types are cast to object first, and a null Nullable boxes to null, so "??"
                    // swaps in DBNull. For example, a record with Amount == null sends SQL NULL
                    // for @amount, while Amount == 12.5 sends 12.5.
                    var parameters = new[]
                    {
                    new SqlParameter("@acctName", txn.AcctName ?? (object)DBNull.Value),
                    new SqlParameter("@acctNum", txn.AcctNum ?? (object)DBNull.Value),
                    new SqlParameter("@acctType", txn.AcctType ?? (object)DBNull.Value),
                    new SqlParameter("@amount", (object)txn.Amount ?? DBNull.Value),
                    new SqlParameter("@amtDetail_commission", (object)txn.AmtDetailCommission ?? DBNull.Value),
                    new SqlParameter("@amtDetail_fee", (object)txn.AmtDetailFee ?? DBNull.Value),
                    new SqlParameter("@amtDetail_interest", (object)txn.AmtDetailInterest ?? DBNull.Value),
                    new SqlParameter("@amtDetail_net", (object)txn.AmtDetailNet ?? DBNull.Value),
                    new SqlParameter("@amtDetail_price", (object)txn.AmtDetailPrice ?? DBNull.Value),
                    new SqlParameter("@amtDetail_shares", (object)txn.AmtDetailShares ?? DBNull.Value),
                    new SqlParameter("@autoTxnDesc", txn.AutoTxnDesc ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_brokerageAccountType", txn.BrokerageDetailBrokerageAccountType ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_dateDetail", txn.BrokerageDetailDateDetail ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_dateDetail_isValidSettlementDate", (object)txn.BrokerageDetailDateDetailIsValidSettlementDate ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_dateDetail_settlementDate", (object)txn.BrokerageDetailDateDetailSettlementDate ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_OSISymbolType", txn.BrokerageDetailSecurityDetailOsisymbolType ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_assetClass", (object)txn.BrokerageDetailSecurityDetailAssetClass ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_collateralIndicator", (object)txn.BrokerageDetailSecurityDetailCollateralIndicator ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_cusip", txn.BrokerageDetailSecurityDetailCusip ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_floorTradingSymbol", txn.BrokerageDetailSecurityDetailFloorTradingSymbol ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_floorTradingSymbolDesc", txn.BrokerageDetailSecurityDetailFloorTradingSymbolDesc ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_mmrIndicator", (object)txn.BrokerageDetailSecurityDetailMmrIndicator ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_quotableSecurityInd", (object)txn.BrokerageDetailSecurityDetailQuotableSecurityInd ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_quoteText", txn.BrokerageDetailSecurityDetailQuoteText ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_secType", (object)txn.BrokerageDetailSecurityDetailSecType ?? DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_securityDesc", txn.BrokerageDetailSecurityDetailSecurityDesc ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_securityId", txn.BrokerageDetailSecurityDetailSecurityId ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_securityDetail_symbol", txn.BrokerageDetailSecurityDetailSymbol ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_txnAttribute", txn.BrokerageDetailTxnAttribute ?? (object)DBNull.Value),
                    new SqlParameter("@brokerageDetail_txnAttribute_txnTypNum", txn.BrokerageDetailTxnAttributeTxnTypNum ?? (object)DBNull.Value),
                    new SqlParameter("@date", (object)txn.Date ?? DBNull.Value),
                    new SqlParameter("@isDeposit", (object)txn.IsDeposit ?? DBNull.Value),
                    new SqlParameter("@orderNumber", (object)txn.OrderNumber ?? DBNull.Value),
                    new SqlParameter("@symbol", txn.Symbol ?? (object)DBNull.Value),
                    new SqlParameter("@txnDescription", txn.TxnDescription ?? (object)DBNull.Value)
                    };
                    
                    // The EXEC text passes the 35 named parameters positionally, so their order in
                    // this string must match the order the procedure declares. The order of the
                    // parameters array does not matter, because each value is bound by name to a
                    // placeholder in the text.
                    await _context.Database.ExecuteSqlRawAsync(
                        "EXEC InsertSecurityTranImportBuffer @acctName, @acctNum, @acctType, @amount, @amtDetail_commission, @amtDetail_fee, @amtDetail_interest, @amtDetail_net, @amtDetail_price, @amtDetail_shares, @autoTxnDesc, @brokerageDetail_brokerageAccountType, @brokerageDetail_dateDetail, @brokerageDetail_dateDetail_isValidSettlementDate, @brokerageDetail_dateDetail_settlementDate, @brokerageDetail_securityDetail_OSISymbolType, @brokerageDetail_securityDetail_assetClass, @brokerageDetail_securityDetail_collateralIndicator, @brokerageDetail_securityDetail_cusip, @brokerageDetail_securityDetail_floorTradingSymbol, @brokerageDetail_securityDetail_floorTradingSymbolDesc, @brokerageDetail_securityDetail_mmrIndicator, @brokerageDetail_securityDetail_quotableSecurityInd, @brokerageDetail_securityDetail_quoteText, @brokerageDetail_securityDetail_secType, @brokerageDetail_securityDetail_securityDesc, @brokerageDetail_securityDetail_securityId, @brokerageDetail_securityDetail_symbol, @brokerageDetail_txnAttribute, @brokerageDetail_txnAttribute_txnTypNum, @date, @isDeposit, @orderNumber, @symbol, @txnDescription", 
                        parameters);
                }
                
                // Commit the transaction
                await transaction.CommitAsync();
                
                // ImportedCount is the length of the posted list, not a row count reported by the
                // database. If the list holds 40 records and every insert succeeds, the response
                // reports 40.
                return Ok(new { Message = $"Successfully imported {transactions.Count} transactions", ImportedCount = transactions.Count });
            }
            catch (Exception ex)
            {
                // By this point the using-declared transaction has been disposed and rolled back,
                // so a 500 here means nothing from this batch was kept.
                _logger.LogError(ex, "Error importing security transactions");
                // The error body carries the exception message as Details alongside a fixed
                // summary text.
                return StatusCode(500, new { Error = "An error occurred while importing security transactions", Details = ex.Message });
            }
        }

        // Preprocess the buffer by calling the stored procedure
        [HttpGet("preprocess/{portfolioId}")]
        public async Task<IActionResult> PreprocessBuffer(int portfolioId)
        {
            // Any id of zero or below, such as 0 or -3, returns 400 without calling the procedure.
            if (portfolioId <= 0)
            {
                return BadRequest("Invalid portfolio ID");
            }

            // The procedure call runs without an explicit transaction, and portfolioId is bound to
            // the {0}-style placeholder @p0 by position.
            try
            {
                // Call the preprocessing stored procedure
                await _context.Database.ExecuteSqlRawAsync("EXEC PreprocessSecurityTranImportBuffer @p0", portfolioId);
                
                // Get the processed buffer data to return
                var bufferRecords = await _context.SecurityTranImportBuffers.ToListAsync();
                
                // The response holds every row in the buffer table after preprocessing. It is not
                // filtered by portfolioId, so RecordCount equals the size of the whole buffer.
                return Ok(new { 
                    Message = "Buffer preprocessed successfully", 
                    RecordCount = bufferRecords.Count,
                    PreprocessedData = bufferRecords
                });
            }
            catch (Exception ex)
            {
                // Failures in either the procedure or the follow-up read land here and are
                // reported as one 500 response.
                _logger.LogError(ex, "Error preprocessing security transaction buffer");
                return StatusCode(500, new { Error = "An error occurred while preprocessing buffer", Details = ex.Message });
            }
        }

        // Get the current buffer records
        [HttpGet("buffer")]
        public async Task<IActionResult> GetBufferRecords()
        {
            // Read-only endpoint that returns whatever the last import and preprocess calls left
            // in the buffer.
            try
            {
                // Loads the entire buffer table with no filter or paging; an empty table returns
                // 200 with an empty array.
                var bufferRecords = await _context.SecurityTranImportBuffers.ToListAsync();
                return Ok(bufferRecords);
            }
            catch (Exception ex)
            {
                // Logs the exception with its stack, then returns a 500 carrying the message.
                _logger.LogError(ex, "Error retrieving buffer records");
                return StatusCode(500, new { Error = "An error occurred while retrieving buffer records", Details = ex.Message });
            }
        }

        // Clear the buffer table
        [HttpDelete("buffer/clear")]
        public async Task<IActionResult> ClearBuffer()
        {
            // Runs the same clear procedure the import step uses, here on its own with no
            // transaction around it.
            try
            {
                // This takes effect immediately for all callers. Rows staged by an import but not
                // yet preprocessed or read are removed.
                await _context.Database.ExecuteSqlRawAsync("EXEC ClearSecurityTranImportBuffer");
                return Ok(new { Message = "Buffer cleared successfully" });
            }
            catch (Exception ex)
            {
                // A failed clear is logged and reported as 500; whether any rows were removed then
                // depends on the procedure itself.
                _logger.LogError(ex, "Error clearing buffer");
                return StatusCode(500, new { Error = "An error occurred while clearing buffer", Details = ex.Message });
            }
        }
    }
}
