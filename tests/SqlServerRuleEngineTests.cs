/*
 * Runs the rule engine's SQL Server wiring against an unreachable loopback port. It checks that
 * the options helper registers the migrations, the history table and both save guards, and that
 * the design-time factory reads its connection from an environment variable. It also checks that
 * the guards throw before any connection is tried, and that the Init migration script matches the
 * model. Each test builds fresh options, and the factory test restores the one process-wide
 * variable it changes.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Verdict.RuleEngine.EntityFrameworkCore;
using Verdict.RuleEngine.EntityFrameworkCore.SqlServer;
using Xunit;

public class SqlServerRuleEngineTests
{
    // A closed port on this machine: the guards must reject before any connection is tried.
    const string ClosedServer = "Server=127.0.0.1,1;Database=verdict;User Id=sa;Password=x;Connect Timeout=1;TrustServerCertificate=True";

    /// <summary>
    /// configure is passed through to UseVerdictSqlServer; null keeps the defaults asserted in the
    /// first test.
    /// </summary>
    static DbContextOptions<RuleEngineDbContext> Options(Action<SqlServerDbContextOptionsBuilder>? configure = null) =>
        new DbContextOptionsBuilder<RuleEngineDbContext>().UseVerdictSqlServer(ClosedServer, configure).Options;

    [Fact]
    public void UseVerdictSqlServer_wires_migrations_history_table_and_guards()
    {
        var options = Options();
        using var context = new RuleEngineDbContext(options);
        // Exactly one migration is expected, so adding another migration makes this assertion
        // fail.
        Assert.Equal(["20260829232211_Init"], context.Database.GetMigrations());
        var sqlServer = RelationalOptionsExtension.Extract(options);
        Assert.Equal(("__ef_migrations", "rule_engine"), (sqlServer.MigrationsHistoryTableName, sqlServer.MigrationsHistoryTableSchema));
        var interceptors = options.FindExtension<CoreOptionsExtension>()!.Interceptors!;
        Assert.Single(interceptors.OfType<ImmutabilityInterceptor>());
        Assert.Single(interceptors.OfType<AppendOnlyInterceptor>());

        var custom = RelationalOptionsExtension.Extract(Options(o => o.MigrationsHistoryTable("history", "audit")));
        Assert.Equal(("history", "audit"), (custom.MigrationsHistoryTableName, custom.MigrationsHistoryTableSchema));

        // Empty and whitespace-only connection strings are both rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new DbContextOptionsBuilder<RuleEngineDbContext>().UseVerdictSqlServer(""));
        Assert.Throws<ArgumentException>(() => new DbContextOptionsBuilder<RuleEngineDbContext>().UseVerdictSqlServer("  "));
    }

    [Fact]
    public void DesignTimeFactory_takes_VERDICT_DB_CONNECTION_else_the_local_default()
    {
        // Environment variables are process-wide, so the earlier value is saved and restored in
        // finally, even when an assertion fails.
        var saved = Environment.GetEnvironmentVariable("VERDICT_DB_CONNECTION");
        var factory = new SqlServerDesignTimeDbContextFactory();
        (string, string) Target()
        {
            // Each call builds a new context, so it reflects the variable as set at that moment.
            using var context = factory.CreateDbContext([]);
            var builder = new SqlConnectionStringBuilder(context.Database.GetConnectionString());
            return (builder.DataSource, builder.InitialCatalog);
        }
        try
        {
            Environment.SetEnvironmentVariable("VERDICT_DB_CONNECTION", "Server=rules-db;Database=rules;TrustServerCertificate=True");
            Assert.Equal(("rules-db", "rules"), Target());
            Environment.SetEnvironmentVariable("VERDICT_DB_CONNECTION", null);
            Assert.Equal(("localhost", "verdict"), Target());
            // An empty value does not fall back to the local default; CreateDbContext throws
            // instead.
            Environment.SetEnvironmentVariable("VERDICT_DB_CONNECTION", "");
            Assert.Throws<ArgumentException>(() => factory.CreateDbContext([]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("VERDICT_DB_CONNECTION", saved);
        }
    }

    [Fact]
    public void ImmutabilityInterceptor_rejects_a_changed_connector_version()
    {
        using var context = new RuleEngineDbContext(Options());
        // Attach tracks the row as Unchanged. The Definition change is picked up when Check calls
        // ChangeTracker.Entries, which runs change detection, and the now Modified row is
        // rejected.
        var version = context.Attach(new ConnectorVersion { ConnectorId = Guid.NewGuid(), Version = 1 }).Entity;
        version.Definition = "{}";
        Assert.Contains("connector_versions", Assert.Throws<InvalidOperationException>(() => context.SaveChanges()).Message);
    }

    [Fact]
    public async Task AppendOnlyInterceptor_rejects_a_deleted_audit_entry_and_lets_an_added_one_through()
    {
        using var context = new RuleEngineDbContext(Options());
        // Attaching and then removing leaves the entry Deleted; the async save exercises
        // SavingChangesAsync.
        context.Remove(context.Attach(new AuditLogEntry { Id = Guid.NewGuid() }).Entity);
        var rejected = await Assert.ThrowsAsync<InvalidOperationException>(() => context.SaveChangesAsync());
        Assert.Contains("audit_log", rejected.Message);

        // Without clearing, the Deleted entry would still be tracked and the second save would be
        // rejected again.
        context.ChangeTracker.Clear();
        context.Add(new AuditLogEntry { Id = Guid.NewGuid() });
        // An Added entry passes the guard, so the save goes on to connect. SqlException rather
        // than InvalidOperationException shows that the guard let it through.
        await Assert.ThrowsAsync<SqlException>(() => context.SaveChangesAsync());
    }

    [Fact]
    public void Init_creates_every_table_that_it_drops_and_matches_the_model()
    {
        using var context = new RuleEngineDbContext(Options());
        var migrator = context.GetService<IMigrator>();
        var up = migrator.GenerateScript(toMigration: "20260829232211_Init");
        // Scripting from Init down to "0" yields the SQL that reverts every migration.
        var down = migrator.GenerateScript("20260829232211_Init", "0");
        foreach (var table in new[] { "rulesets", "ruleset_versions", "ruleset_test_runs", "connectors", "connector_versions",
                     "contract_schemas", "execution_traces", "recorded_exchanges", "audit_log" })
        {
            Assert.Contains($"CREATE TABLE [rule_engine].[{table}]", up);
            Assert.Contains($"DROP TABLE [rule_engine].[{table}]", down);
        }
        Assert.Contains("[definition] nvarchar(max) NULL", up);
        Assert.Contains("CONSTRAINT [ck_connector_versions_definition_json] CHECK ([definition] IS NULL OR ISJSON([definition]) = 1)", up);
        Assert.Contains("CONSTRAINT [fk_connector_versions_connectors] FOREIGN KEY ([connector_id]) REFERENCES [rule_engine].[connectors] ([id])", up);
        // This fails if the model in RuleEngineDbContext changes without a matching migration.
        Assert.False(context.Database.HasPendingModelChanges());
    }
}
