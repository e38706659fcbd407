/*
 * Serves pay transactions over HTTP. Reads load each PayTran together with its payer, its expense
 * breakdown rows, their categories and each category's FinCatg, then flatten the payer description
 * and cut back-references before the result is returned as JSON. Writes run inside one database
 * transaction and go through stored procedures in a fixed order: the PayTran row first, then its
 * PayTranExpense rows, then a set of FinTran ledger rows derived from them. CreateFinTranEntries
 * builds those ledger rows from the stored row, the payer settings and the request's expenses,
 * resolves categories through GetOrCreateFinCatgId and writes each row through CreateFinTranEntry.
 * Update and Delete first call DeleteRelatedFinTranEntries, which needs the PayTran row still in
 * its old state, so that its ledger rows are removed before they are rebuilt or before the PayTran
 * goes away.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using portBE.Data;
using portBE.Models;
using System.Data;

namespace portBE.Controllers
{
    /// <summary>
    /// The route template resolves to api/PayTran for every endpoint below. The ApiController
    /// attribute makes ASP.NET Core answer 400 on its own when a request body fails model binding
    /// or validation, so the action never runs in that case.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class PayTranController : ControllerBase
    {
        /// <summary>
        /// All actions and helpers share this context. The LINQ reads and the raw SQL calls all run
        /// on its connection, so they join whatever transaction the current action has opened.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Only the action-level catch blocks use this logger. The private helpers write their
        /// warnings to the console instead.
        /// </summary>
        private readonly ILogger<PayTranController> _logger;

        public PayTranController(ApplicationDbContext context, ILogger<PayTranController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// GET api/PayTran returns every PayTran, newest PayDate first, with the whole navigation
        /// graph loaded in one query.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PayTran>>> GetAll()
        {
            try
            {
                var payTransData = await _context.PayTrans
                    .Include(pt => pt.PayMaster)
                    .Include(pt => pt.PayTranExpenses)
                        .ThenInclude(pte => pte.PayMasterExpenseCategory)
                            .ThenInclude(pmec => pmec.FinCatg)
                    .OrderByDescending(pt => pt.PayDate)
                    .ToListAsync();

                // Map the PayMaster.Description to the PayMasterDescription field and avoid circular references
                foreach (var payTran in payTransData)
                {
                    // PayMasterDescription is filled in memory rather than by the query. A PayTran
                    // whose PayMaster is not loaded gets null here.
                    payTran.PayMasterDescription = payTran.PayMaster?.Description;
                    
                    // Clear circular references to avoid serialization loops
                    if (payTran.PayTranExpenses != null)
                    {
                        foreach (var expense in payTran.PayTranExpenses)
                        {
                            // These assignments change only the tracked entities in memory. No
                            // SaveChanges call exists in this controller, so the database rows are
                            // never touched by them.
                            expense.PayTran = null; // Remove back-reference
                            if (expense.PayMasterExpenseCategory != null)
                            {
                                expense.PayMasterExpenseCategory.PayMaster = null; // Remove circular reference
                            }
                        }
                    }
                }

                return Ok(payTransData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all PayTrans");
                // The body of the 500 response carries the raw exception text, and every action
                // below does the same.
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// GET api/PayTran/{id} loads the same graph as GetAll for a single row, applies the same
        /// cleanup, and answers 404 when no PayTran has that id.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<PayTran>> GetById(int id)
        {
            try
            {
                var payTran = await _context.PayTrans
                    .Include(pt => pt.PayMaster)
                    .Include(pt => pt.PayTranExpenses)
                        .ThenInclude(pte => pte.PayMasterExpenseCategory)
                            .ThenInclude(pmec => pmec.FinCatg)
                    .FirstOrDefaultAsync(pt => pt.Id == id);

                if (payTran == null)
                {
                    return NotFound();
                }

                // Map the PayMaster.Description to the PayMasterDescription field and avoid circular references
                payTran.PayMasterDescription = payTran.PayMaster?.Description;
                
                // Clear circular references to avoid serialization loops
                if (payTran.PayTranExpenses != null)
                {
                    foreach (var expense in payTran.PayTranExpenses)
                    {
                        expense.PayTran = null; // Remove back-reference
                        if (expense.PayMasterExpenseCategory != null)
                        {
                            expense.PayMasterExpenseCategory.PayMaster = null; // Remove circular reference
                        }
                    }
                }

                return Ok(payTran);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting PayTran by id");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// GET api/PayTran/paymaster/{payMasterId} filters on PayMasterId. An unknown or unused
        /// payer id gives 200 with an empty list, not 404.
        /// </summary>
        [HttpGet("paymaster/{payMasterId}")]
        public async Task<ActionResult<IEnumerable<PayTran>>> GetByPayMaster(int payMasterId)
        {
            try
            {
                var payTransData = await _context.PayTrans
                    .Include(pt => pt.PayMaster)
                    .Include(pt => pt.PayTranExpenses)
                        .ThenInclude(pte => pte.PayMasterExpenseCategory)
                            .ThenInclude(pmec => pmec.FinCatg)
                    .Where(pt => pt.PayMasterId == payMasterId)
                    .OrderByDescending(pt => pt.PayDate)
                    .ToListAsync();

                // Map the PayMaster.Description to the PayMasterDescription field and avoid circular references
                foreach (var payTran in payTransData)
                {
                    payTran.PayMasterDescription = payTran.PayMaster?.Description;
                    
                    // Clear circular references to avoid serialization loops
                    if (payTran.PayTranExpenses != null)
                    {
                        foreach (var expense in payTran.PayTranExpenses)
                        {
                            expense.PayTran = null; // Remove back-reference
                            if (expense.PayMasterExpenseCategory != null)
                            {
                                expense.PayMasterExpenseCategory.PayMaster = null; // Remove circular reference
                            }
                        }
                    }
                }

                return Ok(payTransData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting PayTrans by PayMaster");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// GET api/PayTran/year/{year} filters on the stored Year column rather than on PayDate, so
        /// it returns rows by whatever Year the client saved with them.
        /// </summary>
        [HttpGet("year/{year}")]
        public async Task<ActionResult<IEnumerable<PayTran>>> GetByYear(int year)
        {
            try
            {
                var payTransData = await _context.PayTrans
                    .Include(pt => pt.PayMaster)
                    .Include(pt => pt.PayTranExpenses)
                        .ThenInclude(pte => pte.PayMasterExpenseCategory)
                            .ThenInclude(pmec => pmec.FinCatg)
                    .Where(pt => pt.Year == year)
                    .OrderByDescending(pt => pt.PayDate)
                    .ToListAsync();

                // Map the PayMaster.Description to the PayMasterDescription field and avoid circular references
                foreach (var payTran in payTransData)
                {
                    payTran.PayMasterDescription = payTran.PayMaster?.Description;
                    
                    // Clear circular references to avoid serialization loops
                    if (payTran.PayTranExpenses != null)
                    {
                        foreach (var expense in payTran.PayTranExpenses)
                        {
                            expense.PayTran = null; // Remove back-reference
                            if (expense.PayMasterExpenseCategory != null)
                            {
                                expense.PayMasterExpenseCategory.PayMaster = null; // Remove circular reference
                            }
                        }
                    }
                }

                return Ok(payTransData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting PayTrans by year");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// POST inserts the PayTran, its expenses and its ledger rows, commits, and then reads the
        /// saved graph back for a 201 response whose Location header points at GetById.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<PayTran>> Create([FromBody] PayTranCreateRequest request)
        {
            try
            {
                // Every statement below runs inside this transaction, including the reads and
                // inserts in CreateFinTranEntries. If anything throws before CommitAsync, leaving
                // the try block disposes the uncommitted transaction, which rolls back every
                // insert.
                using var transaction = await _context.Database.BeginTransactionAsync();

                var payTranId = 0;
                // The order of this array matters, because the output @Id sits at index 10 and is
                // read back by position below. Optional values become DBNull when null, so the
                // procedure receives SQL NULL instead of a parameter that is treated as not
                // supplied.
                var parameters = new[]
                {
                    new SqlParameter("@PayMasterId", request.PayMasterId),
                    new SqlParameter("@PayDate", request.PayDate),
                    new SqlParameter("@Year", request.Year),
                    new SqlParameter("@GrossAmount", request.GrossAmount),
                    new SqlParameter("@NetAmount", request.NetAmount),
                    new SqlParameter("@Retirement401KAmount", request.Retirement401KAmount ?? (object)DBNull.Value),
                    new SqlParameter("@Description", request.Description ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount1Amount", request.NetPayAccount1Amount ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount2Amount", request.NetPayAccount2Amount ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount3Amount", request.NetPayAccount3Amount ?? (object)DBNull.Value),
                    new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
                };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_InsertPayTran @PayMasterId, @PayDate, @Year, @GrossAmount, @NetAmount, @Retirement401KAmount, @Description, @NetPayAccount1Amount, @NetPayAccount2Amount, @NetPayAccount3Amount, @Id OUTPUT",
                    parameters);

                // The procedure returns the new key through the output parameter. If it comes back
                // as DBNull, this cast throws and the whole insert is rolled back.
                payTranId = (int)parameters[10].Value;

                // Insert expense breakdowns
                if (request.Expenses != null && request.Expenses.Any())
                {
                    // Each expense gets its own procedure call with the new PayTran id as its
                    // parent. The generated expense id in the output parameter is never read.
                    foreach (var expense in request.Expenses)
                    {
                        var expenseParameters = new[]
                        {
                            new SqlParameter("@PayTranId", payTranId),
                            new SqlParameter("@PayMasterExpenseCategoryId", expense.PayMasterExpenseCategoryId),
                            new SqlParameter("@Amount", expense.Amount),
                            new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
                        };

                        await _context.Database.ExecuteSqlRawAsync(
                            "EXEC usp_InsertPayTranExpense @PayTranId, @PayMasterExpenseCategoryId, @Amount, @Id OUTPUT",
                            expenseParameters);
                    }
                }

                // Create FinTran entries for gross pay and deductions
                await CreateFinTranEntries(payTranId, request);

                // Committing only after the ledger rows exist makes the PayTran, its expenses and
                // its FinTran rows succeed or fail together.
                await transaction.CommitAsync();

                // The row is read again after commit so that the response shows what the
                // procedures actually stored. If the row is not found, the null is passed through
                // as the response value.
                var createdPayTran = await _context.PayTrans
                    .Include(pt => pt.PayMaster)
                    .Include(pt => pt.PayTranExpenses)
                        .ThenInclude(pte => pte.PayMasterExpenseCategory)
                            .ThenInclude(pmec => pmec.FinCatg)
                    .FirstOrDefaultAsync(pt => pt.Id == payTranId);

                // Map the PayMaster.Description to the PayMasterDescription field and avoid circular references
                if (createdPayTran != null)
                {
                    createdPayTran.PayMasterDescription = createdPayTran.PayMaster?.Description;
                    
                    // Clear circular references to avoid serialization loops
                    if (createdPayTran.PayTranExpenses != null)
                    {
                        foreach (var expense in createdPayTran.PayTranExpenses)
                        {
                            expense.PayTran = null; // Remove back-reference
                            if (expense.PayMasterExpenseCategory != null)
                            {
                                expense.PayMasterExpenseCategory.PayMaster = null; // Remove circular reference
                            }
                        }
                    }
                }

                // The anonymous route value supplies the id parameter of GetById, from which
                // CreatedAtAction builds the Location URL.
                return CreatedAtAction(nameof(GetById), new { id = payTranId }, createdPayTran);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating PayTran");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// PUT api/PayTran/{id} replaces the PayTran's fields, its whole expense list and all of
        /// its ledger rows in one transaction, and answers 204 with no body.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> Update(int id, [FromBody] PayTranUpdateRequest request)
        {
            try
            {
                using var transaction = await _context.Database.BeginTransactionAsync();

                // Unlike Create, this array has no output parameter, because the key is the route
                // id. It comes first to match the argument order in the EXEC text.
                var parameters = new[]
                {
                    new SqlParameter("@Id", id),
                    new SqlParameter("@PayMasterId", request.PayMasterId),
                    new SqlParameter("@PayDate", request.PayDate),
                    new SqlParameter("@Year", request.Year),
                    new SqlParameter("@GrossAmount", request.GrossAmount),
                    new SqlParameter("@NetAmount", request.NetAmount),
                    new SqlParameter("@Retirement401KAmount", request.Retirement401KAmount ?? (object)DBNull.Value),
                    new SqlParameter("@Description", request.Description ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount1Amount", request.NetPayAccount1Amount ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount2Amount", request.NetPayAccount2Amount ?? (object)DBNull.Value),
                    new SqlParameter("@NetPayAccount3Amount", request.NetPayAccount3Amount ?? (object)DBNull.Value)
                };

                // Delete the FinTran entries of the stored (old) pay date
                await DeleteRelatedFinTranEntries(id);

                // This update must run after DeleteRelatedFinTranEntries. That method finds older
                // ledger rows by the stored PayDate, and after the update it would search with the
                // new date and leave the old rows in place.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_UpdatePayTran @Id, @PayMasterId, @PayDate, @Year, @GrossAmount, @NetAmount, @Retirement401KAmount, @Description, @NetPayAccount1Amount, @NetPayAccount2Amount, @NetPayAccount3Amount",
                    parameters);

                // Delete existing expense breakdowns
                await _context.Database.ExecuteSqlRawAsync(
                    "DELETE FROM PayTranExpense WHERE PayTranId = {0}", id);

                // Insert new expense breakdowns
                if (request.Expenses != null && request.Expenses.Any())
                {
                    // Expenses are replaced wholesale. A request with no Expenses leaves the
                    // PayTran with no breakdown rows and no deduction ledger rows.
                    foreach (var expense in request.Expenses)
                    {
                        var expenseParameters = new[]
                        {
                            new SqlParameter("@PayTranId", id),
                            new SqlParameter("@PayMasterExpenseCategoryId", expense.PayMasterExpenseCategoryId),
                            new SqlParameter("@Amount", expense.Amount),
                            new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output }
                        };

                        await _context.Database.ExecuteSqlRawAsync(
                            "EXEC usp_InsertPayTranExpense @PayTranId, @PayMasterExpenseCategoryId, @Amount, @Id OUTPUT",
                            expenseParameters);
                    }
                }

                // Update FinTran entries
                await CreateFinTranEntries(id, request);

                // A failure anywhere above, including an exception rethrown by
                // GetOrCreateFinCatgId, means this line is never reached. In that case the
                // deletions are undone together with the inserts.
                await transaction.CommitAsync();

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PayTran");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// DELETE api/PayTran/{id} removes the ledger rows first. DeleteRelatedFinTranEntries looks
        /// up the PayTran to get its id and date, and it does nothing once that row is gone.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                // The FinTran deletions and the PayTran deletion commit together, so a failure in
                // the procedure keeps the ledger rows as well.
                using var transaction = await _context.Database.BeginTransactionAsync();

                // Delete related FinTran entries
                await DeleteRelatedFinTranEntries(id);

                // Delete the PayTran
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC usp_DeletePayTran @Id", 
                    new SqlParameter("@Id", id));

                await transaction.CommitAsync();

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting PayTran");
                return StatusCode(500, "Internal server error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the ledger rows for one stored PayTran in this order: a gross income row, one
        /// deduction row per requested expense, an optional 401K row, and then the net pay
        /// deposits. Gross, 401K and net amounts come from the stored row, while deductions come
        /// from request.Expenses. Update passes its PayTranUpdateRequest here, so that type must be
        /// usable as a PayTranCreateRequest.
        /// </summary>
        private async Task CreateFinTranEntries(int payTranId, PayTranCreateRequest request)
        {
            // This reads the row that raw SQL has just inserted or updated. The context holds no
            // tracked copy of it, so EF materializes the current values seen inside the open
            // transaction.
            var payTran = await _context.PayTrans
                .Include(pt => pt.PayMaster)
                .FirstOrDefaultAsync(pt => pt.Id == payTranId);

            // With no PayTran or no payer, the method writes no ledger rows at all, and the caller
            // still commits the PayTran and its expenses.
            if (payTran?.PayMaster == null) return;

            var payMaster = payTran.PayMaster;

            // Get the actual FinCatg IDs from the database
            var salaryFinCatgId = await GetOrCreateFinCatgId(payMaster.PortfolioId, "Salary/Wages", "Income");
            // A missing salary category ends the whole method, so the deduction, 401K and net pay
            // rows are skipped as well, while the PayTran itself is still committed.
            if (!salaryFinCatgId.HasValue)
            {
                Console.WriteLine($"Warning: Could not find or create FinCatg for salary income. Skipping gross pay entry.");
                return;
            }

            // Create gross pay entry (income)
            await CreateFinTranEntry(
                payTran.Id,
                payMaster.PortfolioId,
                payMaster.GrossPayAccountId,
                payTran.PayDate,
                "Gross Pay Income",
                1, // Assuming 1 = Income
                salaryFinCatgId.Value, // Use actual FinCatg ID
                payTran.GrossAmount
            );

            // Create expense entries using the new expense breakdown
            if (request.Expenses != null)
            {
                // Each requested expense is looked up by its category id, one query per expense.
                // Unknown category ids are skipped without any message. Known categories whose
                // FinCatgId has no FinCatg row are skipped with a console warning.
                foreach (var expense in request.Expenses)
                {
                    var expenseCategory = await _context.PayMasterExpenseCategories
                        .FirstOrDefaultAsync(pme => pme.Id == expense.PayMasterExpenseCategoryId);

                    if (expenseCategory != null)
                    {
                        // Verify FinCatgId exists before creating FinTran
                        var finCatgExists = await _context.FinCatgs
                            .AnyAsync(fc => fc.Id == expenseCategory.FinCatgId);
                            
                        if (!finCatgExists)
                        {
                            Console.WriteLine($"Warning: FinCatgId {expenseCategory.FinCatgId} does not exist for expense category {expenseCategory.Description}. Skipping this expense.");
                            continue;
                        }

                        // Deductions are booked against the gross pay account, using the expense
                        // category's own FinCatgId rather than one looked up by name, and the
                        // amount given in the request.
                        await CreateFinTranEntry(
                            payTran.Id,
                            payMaster.PortfolioId,
                            payMaster.GrossPayAccountId,
                            payTran.PayDate,
                            $"Payroll Deduction - {expenseCategory.Description}",
                            2, // Assuming 2 = Expense/Deduction
                            expenseCategory.FinCatgId,
                            expense.Amount
                        );
                    }
                }
            }

            // Create 401K entry if applicable
            if (payTran.Retirement401KAmount.HasValue && payTran.Retirement401KAmount > 0)
            {
                // The 401K row needs both a positive stored amount and a configured retirement
                // account. If either is missing, the row is left out without a warning, and
                // processing continues with the net pay deposits.
                if (payMaster.Retirement401KAccountId.HasValue)
                {
                    // This looks for a category matching the phrase "401K Contribution", falling
                    // back to one whose description contains "Retirement", and then to any
                    // category of the portfolio.
                    var retirement401KFinCatgId = await GetOrCreateFinCatgId(payMaster.PortfolioId, "401K Contribution", "Retirement");
                    if (retirement401KFinCatgId.HasValue)
                    {
                        await CreateFinTranEntry(
                            payTran.Id,
                            payMaster.PortfolioId,
                            payMaster.Retirement401KAccountId.Value,
                            payTran.PayDate,
                            "401K Contribution",
                            3, // Assuming 3 = Transfer
                            retirement401KFinCatgId.Value,
                            payTran.Retirement401KAmount.Value
                        );
                    }
                    else
                    {
                        Console.WriteLine($"Warning: Could not find or create FinCatg for 401K contribution. Skipping retirement entry.");
                    }
                }
            }

            // Create net pay distribution entries
            await CreateNetPayDistribution(payMaster, payTran);
        }

        /// <summary>
        /// Splits the stored NetAmount across up to three deposit accounts using the payer's
        /// percentages. Each share is NetAmount times its percentage over 100 and is computed on
        /// its own. The deposits therefore add up to NetAmount only when the enabled percentages
        /// total 100, and no remainder is moved from one account to another.
        /// </summary>
        private async Task CreateNetPayDistribution(PayMaster payMaster, PayTran payTran)
        {
            var netAmount = payTran.NetAmount;
            
            // Get or create FinCatg for Net Pay/Salary Income
            var netPayFinCatgId = await GetOrCreateFinCatgId(payMaster.PortfolioId, "Net Pay", "Income");
            // If no net pay category is found, no deposits are written, but the gross, deduction
            // and 401K rows already written in this transaction remain.
            if (!netPayFinCatgId.HasValue)
            {
                Console.WriteLine($"Warning: Could not find or create FinCatg for net pay deposits. Skipping net pay distribution.");
                return;
            }
            
            // Account 1 (Primary)
            if (payMaster.NetPayAccount1Percentage > 0)
            {
                // Account 1 has no id check, unlike accounts 2 and 3, so its id is used whenever
                // its percentage is positive.
                var account1Amount = netAmount * (payMaster.NetPayAccount1Percentage / 100);
                await CreateFinTranEntry(
                    payTran.Id,
                    payMaster.PortfolioId,
                    payMaster.NetPayAccount1Id,
                    payTran.PayDate,
                    "Net Pay Deposit",
                    3, // Transfer/Deposit
                    netPayFinCatgId.Value, // Income category
                    account1Amount
                );
            }

            // Account 2
            if (payMaster.NetPayAccount2Id.HasValue && payMaster.NetPayAccount2Percentage > 0)
            {
                // Accounts 2 and 3 each need both an id and a positive percentage. If either is
                // missing, that deposit is skipped without a message.
                var account2Amount = netAmount * (payMaster.NetPayAccount2Percentage / 100);
                await CreateFinTranEntry(
                    payTran.Id,
                    payMaster.PortfolioId,
                    payMaster.NetPayAccount2Id.Value,
                    payTran.PayDate,
                    "Net Pay Deposit",
                    3, // Transfer/Deposit
                    netPayFinCatgId.Value, // Income category
                    account2Amount
                );
            }

            // Account 3
            if (payMaster.NetPayAccount3Id.HasValue && payMaster.NetPayAccount3Percentage > 0)
            {
                var account3Amount = netAmount * (payMaster.NetPayAccount3Percentage / 100);
                await CreateFinTranEntry(
                    payTran.Id,
                    payMaster.PortfolioId,
                    payMaster.NetPayAccount3Id.Value,
                    payTran.PayDate,
                    "Net Pay Deposit",
                    3, // Transfer/Deposit
                    netPayFinCatgId.Value, // Income category
                    account3Amount
                );
            }
        }

        /// <summary>
        /// Writes one FinTran row through usp_InsertFinTran and tags it with payTranId, which is
        /// the key DeleteRelatedFinTranEntries matches first when removing ledger rows.
        /// </summary>
        private async Task CreateFinTranEntry(int payTranId, int portfolioId, int accountId, DateTime tranDate, 
            string description, int finTranTypeId, int finCatgId, decimal amount)
        {
            // The output @Id is placed before @PayTranId to match the argument order in the EXEC
            // text. The new FinTran id is never read back.
            var parameters = new[]
            {
                new SqlParameter("@PortfolioId", portfolioId),
                new SqlParameter("@AccountId", accountId),
                new SqlParameter("@TranDate", tranDate),
                new SqlParameter("@Description", description),
                new SqlParameter("@FinTranTypeId", finTranTypeId),
                new SqlParameter("@FinCatgId", finCatgId),
                new SqlParameter("@Amount", amount),
                new SqlParameter("@Id", SqlDbType.Int) { Direction = ParameterDirection.Output },
                new SqlParameter("@PayTranId", payTranId)
            };

            await _context.Database.ExecuteSqlRawAsync(
                "EXEC usp_InsertFinTran @PortfolioId, @AccountId, @TranDate, @Description, @FinTranTypeId, @FinCatgId, @Amount, @Id OUTPUT, @PayTranId",
                parameters);
        }

        /// <summary>
        /// Removes the ledger rows that belong to one PayTran. It must run while the PayTran row
        /// still holds the date that older, unlinked rows were written with, which is why Update
        /// and Delete call it before changing that row.
        /// </summary>
        private async Task DeleteRelatedFinTranEntries(int payTranId)
        {
            // Untracked, so that CreateFinTranEntries reads the updated row rather than this one
            var payTran = await _context.PayTrans.AsNoTracking().FirstOrDefaultAsync(pt => pt.Id == payTranId);
            // If no PayTran has this id, nothing is deleted. Otherwise a row is removed only when
            // it is linked by PayTranId, or is unlinked and dated on the PayTran's calendar date,
            // and only when its description contains one of the four phrases written by
            // CreateFinTranEntries and CreateNetPayDistribution. The {0} and {1} placeholders
            // become SQL parameters, not text spliced into the query.
            if (payTran != null)
            {
                // Delete FinTran entries created by this PayTran (linked by PayTranId; rows from before the link, by date)
                await _context.Database.ExecuteSqlRawAsync(
                    @"DELETE FROM FinTran 
                      WHERE (PayTranId = {0} OR (PayTranId IS NULL AND TranDate = {1})) 
                      AND (Description LIKE '%Gross Pay Income%' 
                           OR Description LIKE '%Payroll Deduction%' 
                           OR Description LIKE '%401K Contribution%' 
                           OR Description LIKE '%Net Pay Deposit%')",
                    payTran.Id, payTran.PayDate.Date);
            }
        }

        /// <summary>
        /// Looks up a FinCatg id for the portfolio in three widening passes and never inserts one.
        /// First it tries a substring match in either direction: for "Net Pay", a category named
        /// "Net Pay Deposits" matches, and so does one named "Pay". Next it tries a
        /// case-insensitive match on categoryType, so "Income" finds "Other income". Last it takes
        /// any category of the portfolio. It returns null only when the portfolio has no
        /// categories.
        /// </summary>
        private async Task<int?> GetOrCreateFinCatgId(int portfolioId, string description, string categoryType)
        {
            try
            {
                // Try to find existing FinCatg by description (partial match)
                var existingFinCatg = await _context.FinCatgs
                    .Where(fc => fc.PortfolioId == portfolioId)
                    .Where(fc => fc.Description.Contains(description) || description.Contains(fc.Description))
                    .FirstOrDefaultAsync();

                if (existingFinCatg != null)
                {
                    Console.WriteLine($"Found existing FinCatg: {existingFinCatg.Id} - {existingFinCatg.Description}");
                    return existingFinCatg.Id;
                }

                // Try to find by generic category type
                var genericFinCatg = await _context.FinCatgs
                    .Where(fc => fc.PortfolioId == portfolioId)
                    .Where(fc => fc.Description.ToLower().Contains(categoryType.ToLower()))
                    .FirstOrDefaultAsync();

                if (genericFinCatg != null)
                {
                    Console.WriteLine($"Found generic FinCatg: {genericFinCatg.Id} - {genericFinCatg.Description}");
                    return genericFinCatg.Id;
                }

                // Last resort: find any FinCatg for the portfolio
                var anyFinCatg = await _context.FinCatgs
                    .Where(fc => fc.PortfolioId == portfolioId)
                    .FirstOrDefaultAsync();

                if (anyFinCatg != null)
                {
                    Console.WriteLine($"Using first available FinCatg: {anyFinCatg.Id} - {anyFinCatg.Description}");
                    return anyFinCatg.Id;
                }

                // If no FinCatg found, return null (will skip FinTran creation)
                Console.WriteLine($"Warning: No FinCatg found for portfolio {portfolioId}. Please create FinCatg entries first.");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting FinCatgId: {ex.Message}");
                // The exception is rethrown after the console line. It therefore reaches the
                // calling action's catch, which returns 500, and the open transaction is rolled
                // back.
                throw;
            }
        }
    }
}
