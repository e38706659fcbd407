/*
 * Maps two SQL Server tables to EF Core entities. Security rows hold a symbol, prices and up to
 * three sub-type allocations. IndexComponent rows link an index ticker to a security with a
 * weight, and the context gives them a composite key because they have no Id property.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace portBE.Models
{
    public class YourDbContext : DbContext
    {
        public DbSet<IndexComponent> IndexComponents { get; set; }
        public DbSet<Security> Securities { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // The key is the pair (IndexTicker, SecurityId), so a security appears at most once
            // per index and saving a duplicate pair fails.
            modelBuilder.Entity<IndexComponent>()
                .HasKey(ic => new { ic.IndexTicker, ic.SecurityId });
        }
    }

    [Table("IndexComponent")]
    public class IndexComponent
    {
        public string IndexTicker { get; set; } = null!;
        public int SecurityId { get; set; }
        public decimal Weight { get; set; }
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// By EF Core naming convention, SecurityId serves as the foreign key behind this
        /// navigation.
        /// </summary>
        public Security Security { get; set; } = null!;
    }

    [Table("Security")]
    public class Security
    {
        public int Id { get; set; }
        [StringLength(30)]
        public string Symbol { get; set; } = null!;
        [StringLength(100)]
        public string Description { get; set; } = null!;
        public int? AssetTypeId { get; set; }
        /// <summary>
        /// decimal(18, 5) keeps five decimal places and up to thirteen integer digits.
        /// </summary>
        [Column(TypeName = "decimal(18, 5)")]
        public decimal? Price { get; set; }
        [Column(TypeName = "decimal(18, 5)")]
        public decimal? SpecialPrice { get; set; }
        public int? AssetSubTypeId1 { get; set; }
        public int? AssetSubTypeId2 { get; set; }
        public int? AssetSubTypeId3 { get; set; }
        /// <summary>
        /// decimal(9, 4) leaves five integer digits, so the largest storable percent is 99999.9999.
        /// </summary>
        [Column(TypeName = "decimal(9, 4)")]
        public decimal? AssetSubType1Percent { get; set; }
        [Column(TypeName = "decimal(9, 4)")]
        public decimal? AssetSubType2Percent { get; set; }
        [Column(TypeName = "decimal(9, 4)")]
        public decimal? AssetSubType3Percent { get; set; }
        public bool IsCashEquivalent { get; set; }
    }
}
