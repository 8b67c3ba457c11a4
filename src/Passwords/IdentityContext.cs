/*
 * Entity Framework context for users, with a unique identifier-hash index and the user Id stored
 * as a 36-character column.
 */
using Microsoft.EntityFrameworkCore;

namespace Galvaza.Shared.Passwords;

public class IdentityContext : DbContext
{
    public IdentityContext(DbContextOptions<IdentityContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Rejects a second user whose normalized identifier produces the same hash.
        modelBuilder.Entity<User>()
            .HasIndex(u => u.IdentifierHash)
            .IsUnique();

        modelBuilder.Entity<User>()
            .Property(u => u.Id)
            .HasColumnType("char(36)");
    }
}
