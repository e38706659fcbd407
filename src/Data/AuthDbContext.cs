/*
 * Maps AuthUserInfo onto the existing UserInfo table through its own options, kept apart from the
 * application context's database selection.
 */
using Microsoft.EntityFrameworkCore;
using portBE.Models;

namespace portBE.Data
{
    public class AuthDbContext : DbContext
    {
        public AuthDbContext(DbContextOptions<AuthDbContext> options)
            : base(options)
        {
        }
        public DbSet<AuthUserInfo> UserInfos { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<AuthUserInfo>(entity =>
            {
                // Explicitly map to existing table and fields
                entity.ToTable("UserInfo");
                entity.HasKey(e => e.Id);

                // Configure specific fields
                entity.Property(e => e.Description)
                    .HasMaxLength(30)
                    .IsRequired();

                // eMail and DBConnection are optional columns. Only Description is required, with
                // a limit of 30 characters.
                entity.Property(e => e.eMail)
                    .HasMaxLength(40);

                entity.Property(e => e.DBConnection)
                    .HasMaxLength(500);
            });
        }
    }
}
