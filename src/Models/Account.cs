/*
 * Holds the Account entity for the Account table and three plain classes with no table attribute
 * that carry query results: a balance made of security market value, cash and total, per-security
 * holding rows, and a per-account value and percent summary.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("Account")]
    public class Account
    {
        [Key]
        public int Id { get; set; }

        [StringLength(30)]
        public string? AccountNumber { get; set; }

        [StringLength(30)]
        public string? Description { get; set; }

        public bool Active { get; set; }

        [StringLength(10)]
        public string AccountType { get; set; } = "asset";

        public int PortfolioId { get; set; }

        public bool Taxable { get; set; }

        public bool TaxDeferred { get; set; }

        public bool TaxPaid { get; set; }

        /// <summary>
        /// Defaults to true, so a new account allows stock transactions unless set otherwise.
        /// </summary>
        public bool AllowStockTran { get; set; } = true;

        public int? SecurityIdCash { get; set; }

        /// <summary>
        /// Stored as decimal(18,2), so the database keeps two decimal places; new instances start
        /// at zero.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal OpeningBalance { get; set; } = 0.00m;
    }

    public class AccountBalanceResult
    {
        public decimal SecurityMV { get; set; }
        public decimal CashBalance { get; set; }
        public decimal TotalBalance { get; set; }
    }

    public class AccountSecurityDetails
    {
        public string? Account { get; set; }
        public string? Symbol { get; set; }
        public string? Security { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Nullable, unlike Quantity and Price, so a holding row can carry no market value or
        /// holding percentage.
        /// </summary>
        public decimal? MarketValue { get; set; }
        public double? HoldingPercentage { get; set; }
    }

    public class AccountSummaryResult
    {
        public string Account { get; set; } = string.Empty;
        public decimal CurrentValue { get; set; }
        public decimal CurrentPercent { get; set; }
    }
}
