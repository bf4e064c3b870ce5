using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>Lets <c>dotnet ef</c> create the context at design time, bypassing DI.</summary>
internal sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<LorbeZoDbContext>
{
    public LorbeZoDbContext CreateDbContext(string[] args)
    {
        // Used only by EF tooling; the SQLite file path is relative to the working directory.
        var options = new DbContextOptionsBuilder<LorbeZoDbContext>()
            .UseSqlite("Data Source=design-time.db")
            .Options;
        return new LorbeZoDbContext(options);
    }
}
