using Microsoft.EntityFrameworkCore;

namespace YourNamespace
{
    public class YourDbContext : DbContext
    {
        public DbSet<IndexComponent> IndexComponents { get; set; }
        public DbSet<Security> Securities { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<IndexComponent>()
                .HasKey(ic => new { ic.IndexTicker, ic.SecurityId });
        }
    }

    public class IndexComponent
    {
        public string IndexTicker { get; set; } = null!;
        public int SecurityId { get; set; }
        public decimal Weight { get; set; }
        public DateTime LastUpdated { get; set; }
        public Security Security { get; set; } = null!;
    }

    public class Security
    {
        public int Id { get; set; }
        public string Symbol { get; set; } = null!;
        public string Description { get; set; } = null!;
    }
}
