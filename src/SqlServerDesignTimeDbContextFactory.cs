using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Verdict.RuleEngine.EntityFrameworkCore.SqlServer;

/// <summary>
/// Design-time factory so <c>dotnet ef migrations add</c> can create the SQLServer context
/// without a running app. It uses the provider extension so the design-time context is
/// configured like the runtime one. The connection string falls back to a local dev default;
/// real targets use the environment variable.
/// </summary>
public sealed class SqlServerDesignTimeDbContextFactory : IDesignTimeDbContextFactory<RuleEngineDbContext>
{
    public RuleEngineDbContext CreateDbContext(string[] args)
    {
        // An unset variable falls back to the local default, but an empty one is passed on and
        // rejected by UseVerdictSqlServer.
        var connectionString = Environment.GetEnvironmentVariable("VERDICT_DB_CONNECTION")
            ?? "Server=localhost;Database=verdict;Trusted_Connection=True;TrustServerCertificate=True";
        // Going through UseVerdictSqlServer gives the tooling the same migrations assembly,
        // history table and interceptors as runtime.
        var options = new DbContextOptionsBuilder<RuleEngineDbContext>()
            .UseVerdictSqlServer(connectionString)
            .Options;
        return new RuleEngineDbContext(options);
    }
}
