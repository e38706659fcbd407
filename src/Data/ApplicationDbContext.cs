/*
 * An EF Core context for SQL Server whose database is chosen per request. The constructor and
 * GetConnectionString read the X-Client-Id header and look it up in a static, process-wide map
 * that SetClientConnection fills; otherwise they fall back to the Development or Production
 * connection string from configuration. OnModelCreating sets a composite key, table names and
 * foreign keys with no cascading deletes for the tax lot and payroll entities, and the DbSet
 * properties expose each table. SetClientConnection must run for a client before a context is
 * built for that client's request, or the context keeps its configured database.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using portBE.Models;
using System.Collections.Concurrent;

namespace portBE.Data
{
    public class ApplicationDbContext : DbContext
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Read on construction and during configuration to get the current request's header.
        /// HttpContext is null outside a request, and that case leads to the default connection.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly AuthDbContext _authContext;
        /// <summary>
        /// Static, so one map is shared by every context instance and every request in the process.
        /// A registration made during one request affects all later contexts built for that client
        /// id. ConcurrentDictionary lets concurrent requests read and write it without locks.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _clientConnections = new();

        public ApplicationDbContext(
            DbContextOptions<ApplicationDbContext> options,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            AuthDbContext authContext)
            : base(options)
        {
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _authContext = authContext;

            // A client that setClientUser gave a connection of its own uses it
            var clientId = httpContextAccessor.HttpContext?.Request.Headers["X-Client-Id"].ToString();
            // The empty-string check means a client registered with "" keeps the connection
            // already set in the options. Example: header "abc" mapped to a server string makes
            // this context use that string, while no header or an unregistered id leaves the
            // options untouched.
            if (!string.IsNullOrEmpty(clientId) && _clientConnections.TryGetValue(clientId, out var clientConnection) && clientConnection != "")
                Database.SetConnectionString(clientConnection);
        }

        // Static method to set connection strings per client
        public static void SetClientConnection(string clientId, string connectionString)
        {
            // Last write wins: registering the same id twice replaces the earlier string. Nothing
            // validates the string here, so a bad value only surfaces when a context for that
            // client opens a connection.
            _clientConnections.AddOrUpdate(clientId, connectionString, (_, __) => connectionString);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // IsConfigured is true when the options passed to the constructor already name a
            // provider. In that case this method changes nothing and GetConnectionString is never
            // called.
            if (!optionsBuilder.IsConfigured)
            {
                // Get connection string from the current context
                var connectionString = GetConnectionString();
                optionsBuilder.UseSqlServer(connectionString);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Configure IndexComponent primary key
            modelBuilder.Entity<IndexComponent>()
                .HasKey(ic => new { ic.IndexTicker, ic.SecurityId });

            // Configure TaxLot relationships with cascade delete prevention
            modelBuilder.Entity<TaxLot>().ToTable("TaxLot")
                .HasOne<Account>(t => t.Account)
                .WithMany()
                .HasForeignKey(t => t.AccountId)
                .OnDelete(DeleteBehavior.NoAction);
                
            // NoAction means the database refuses to delete an Account, Security or SecurityTran
            // while a TaxLot still points at it, so lots must be removed first. WithMany() with no
            // argument gives the principal no collection back to its lots, so the link is
            // navigable only from TaxLot.
            modelBuilder.Entity<TaxLot>()
                .HasOne<Security>(t => t.Security)
                .WithMany()
                .HasForeignKey(t => t.SecurityId)
                .OnDelete(DeleteBehavior.NoAction);
                
            modelBuilder.Entity<TaxLot>()
                .HasOne<SecurityTran>(t => t.SecurityTran)
                .WithMany()
                .HasForeignKey(t => t.SecurityTranId)
                .OnDelete(DeleteBehavior.NoAction);
            
            // AccountName and SecuritySymbol get no columns. EF neither reads nor writes them, so
            // they hold their default values unless code fills them after a query.
            modelBuilder.Entity<TaxLot>()
                .Ignore(t => t.AccountName)
                .Ignore(t => t.SecuritySymbol);
                
            // Configure TaxLotDisposition relationships with cascade delete prevention
            modelBuilder.Entity<TaxLotDisposition>().ToTable("TaxLotDisposition")
                .HasOne<TaxLot>(td => td.TaxLot)
                .WithMany()
                .HasForeignKey(td => td.TaxLotId)
                .OnDelete(DeleteBehavior.NoAction);
                
            modelBuilder.Entity<TaxLotDisposition>()
                .HasOne<SecurityTran>(td => td.SecurityTran)
                .WithMany()
                .HasForeignKey(td => td.SecurityTranId)
                .OnDelete(DeleteBehavior.NoAction);
            
            modelBuilder.Entity<TaxLotDisposition>().ToTable("TaxLotDisposition")
                .HasOne<TaxLot>(td => td.TaxLot)
                .WithMany()
                .HasForeignKey(td => td.TaxLotId)
                .OnDelete(DeleteBehavior.NoAction);
                
            modelBuilder.Entity<TaxLotDisposition>()
                .HasOne<SecurityTran>(td => td.SecurityTran)
                .WithMany()
                .HasForeignKey(td => td.SecurityTranId)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure PayMaster relationships with cascade delete prevention
            modelBuilder.Entity<PayMaster>().ToTable("PayMaster")
                .HasOne<Portfolio>(pm => pm.Portfolio)
                .WithMany()
                .HasForeignKey(pm => pm.PortfolioId)
                .OnDelete(DeleteBehavior.NoAction);

            // PayMaster references Account five times (gross pay, three net pay, 401K). With
            // cascade delete, SQL Server would reject these as multiple cascade paths. With
            // NoAction, an Account still referenced by any of these columns cannot be deleted.
            modelBuilder.Entity<PayMaster>()
                .HasOne<Account>(pm => pm.GrossPayAccount)
                .WithMany()
                .HasForeignKey(pm => pm.GrossPayAccountId)
                .OnDelete(DeleteBehavior.NoAction);

            modelBuilder.Entity<PayMaster>()
                .HasOne<Account>(pm => pm.NetPayAccount1)
                .WithMany()
                .HasForeignKey(pm => pm.NetPayAccount1Id)
                .OnDelete(DeleteBehavior.NoAction);

            modelBuilder.Entity<PayMaster>()
                .HasOne<Account>(pm => pm.NetPayAccount2)
                .WithMany()
                .HasForeignKey(pm => pm.NetPayAccount2Id)
                .OnDelete(DeleteBehavior.NoAction);

            modelBuilder.Entity<PayMaster>()
                .HasOne<Account>(pm => pm.NetPayAccount3)
                .WithMany()
                .HasForeignKey(pm => pm.NetPayAccount3Id)
                .OnDelete(DeleteBehavior.NoAction);

            modelBuilder.Entity<PayMaster>()
                .HasOne<Account>(pm => pm.Retirement401KAccount)
                .WithMany()
                .HasForeignKey(pm => pm.Retirement401KAccountId)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure PayMasterExpenseCategory relationships with cascade delete prevention
            modelBuilder.Entity<PayMasterExpenseCategory>().ToTable("PayMasterExpenseCategory")
                .HasOne<PayMaster>(pme => pme.PayMaster)
                .WithMany(pm => pm.ExpenseCategories)
                .HasForeignKey(pme => pme.PayMasterId)
                .OnDelete(DeleteBehavior.NoAction);

            // The PayMaster side of this entity is bound to the ExpenseCategories collection, so
            // categories load through PayMaster.ExpenseCategories. The FinCatg side has no back
            // collection.
            modelBuilder.Entity<PayMasterExpenseCategory>()
                .HasOne<FinCatg>(pme => pme.FinCatg)
                .WithMany()
                .HasForeignKey(pme => pme.FinCatgId)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure PayTran relationships with cascade delete prevention
            modelBuilder.Entity<PayTran>().ToTable("PayTran")
                .HasOne<PayMaster>(pt => pt.PayMaster)
                .WithMany()
                .HasForeignKey(pt => pt.PayMasterId)
                .OnDelete(DeleteBehavior.NoAction);

            // Configure PayTranExpense relationships with cascade delete prevention
            modelBuilder.Entity<PayTranExpense>().ToTable("PayTranExpense")
                .HasOne<PayTran>(pte => pte.PayTran)
                .WithMany(pt => pt.PayTranExpenses)
                .HasForeignKey(pte => pte.PayTranId)
                .OnDelete(DeleteBehavior.NoAction);

            // Each PayTranExpense ties a PayTran, reachable through PayTran.PayTranExpenses, to
            // one PayMasterExpenseCategory. Deleting a PayTran or a category that still has
            // expenses attached is refused, so the expenses must be deleted first.
            modelBuilder.Entity<PayTranExpense>()
                .HasOne<PayMasterExpenseCategory>(pte => pte.PayMasterExpenseCategory)
                .WithMany()
                .HasForeignKey(pte => pte.PayMasterExpenseCategoryId)
                .OnDelete(DeleteBehavior.NoAction);
        }

        /// <summary>
        /// Resolution order: first a registered client connection for the request's X-Client-Id,
        /// then DevelopmentConnection when AppSettings:Environment equals Development ignoring
        /// case, and otherwise ProductionConnection. Example: with Environment set to "development"
        /// and no header, the result is DevelopmentConnection. With Environment missing, the value
        /// is treated as Production.
        /// </summary>
        private string GetConnectionString()
        {
            // First check if we have a client-specific connection string
            var clientId = _httpContextAccessor.HttpContext?.Request.Headers["X-Client-Id"].ToString();
            if (!string.IsNullOrEmpty(clientId) && _clientConnections.TryGetValue(clientId, out string? clientConnection))
            {
                // The stored string is returned as is, even if empty, and configuration is not
                // consulted.
                return clientConnection;
            }

            // Check environment and use appropriate database
            var environment = _configuration["AppSettings:Environment"] ?? "Production";
            bool isDevelopment = environment.Equals("Development", StringComparison.OrdinalIgnoreCase);

            // Select appropriate connection string based on environment
            string? connectionString = isDevelopment 
                ? _configuration.GetConnectionString("DevelopmentConnection")
                : _configuration.GetConnectionString("ProductionConnection");
            
            // A missing or empty configured string throws here, so the failure appears with this
            // message when the context is first configured rather than as a provider error on a
            // later query.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("Connection string is null or empty. Please check your configuration.");
            }

            return connectionString;
        }

        /// <summary>
        /// The null! initializers only silence nullable warnings, because EF Core assigns every
        /// DbSet property when the context is constructed.
        /// </summary>
        public DbSet<Account> Accounts { get; set; } = null!;
        public DbSet<AssetSubType> AssetSubTypes { get; set; } = null!;
        public DbSet<AssetType> AssetTypes { get; set; } = null!;
        public DbSet<FidelityBritevan> FidelityAdityas { get; set; } = null!;
        public DbSet<SecurityTranImportBuffer> SecurityTranImportBuffers { get; set; } = null!;
        public DbSet<Portfolio> Portfolios { get; set; } = null!;
        public DbSet<Position> Positions { get; set; } = null!;
        public DbSet<PositionBackup> PositionBackups { get; set; } = null!;
        public DbSet<PositionBuffer> PositionBuffers { get; set; } = null!;
        public DbSet<PositionBufferBackup> PositionBufferBackups { get; set; } = null!;
        public DbSet<PositionImport> PositionImports { get; set; } = null!;
        public DbSet<RebalModel> RebalModels { get; set; } = null!;
        public DbSet<RebalModelTarget> RebalModelTargets { get; set; } = null!;
        public DbSet<SectorModel> SectorModels { get; set; } = null!;
        public DbSet<SectorModelTarget> SectorModelTargets { get; set; } = null!;
        public DbSet<Security> Securities { get; set; } = null!;
        public DbSet<SecurityTran> SecurityTrans { get; set; } = null!;
        public DbSet<TaxLot> TaxLots { get; set; } = null!;
        public DbSet<TaxLotDisposition> TaxLotDispositions { get; set; } = null!;
        public DbSet<OpeningTaxLot> OpeningTaxLots { get; set; } = null!;
        public DbSet<TranType> TranTypes { get; set; } = null!;
        public DbSet<UserInfo> UserInfos { get; set; } = null!;
        public DbSet<IndexComponent> IndexComponents { get; set; } = null!;
        public DbSet<CryptoTrans> CryptoTrans { get; set; } = null!;
        public DbSet<Sector> Sectors { get; set; } = null!;
        public DbSet<SectorAllocation> SectorAllocations { get; set; } = null!;
        public DbSet<AccTrans> AccTrans { get; set; } = null!;
        public DbSet<FinCatg> FinCatgs { get; set; } = null!;
        public DbSet<FinTran> FinTrans { get; set; } = null!;
        public DbSet<FinTranFast> FinTranFasts { get; set; } = null!;
        public DbSet<FinTranType> FinTranTypes { get; set; } = null!;
        public DbSet<DividendTran> DividendTrans { get; set; } = null!;
        public DbSet<Crypto> Cryptos { get; set; } = null!;
        public DbSet<PayMaster> PayMasters { get; set; } = null!;
        public DbSet<PayMasterExpenseCategory> PayMasterExpenseCategories { get; set; } = null!;
        public DbSet<PayTran> PayTrans { get; set; } = null!;
        public DbSet<PayTranExpense> PayTranExpenses { get; set; } = null!;
        public DbSet<Price> Prices { get; set; } = null!;
        public DbSet<PutOptionsAnalysis> PutOptionsAnalyses { get; set; } = null!;
        public DbSet<CallOptionsAnalysis> CallOptionsAnalyses { get; set; } = null!;
        public DbSet<RecurringTransaction> RecurringTransactions { get; set; } = null!;
        public DbSet<InflationIndex> InflationIndices { get; set; } = null!;
        public DbSet<Settings> Settings { get; set; } = null!;
    }
}
