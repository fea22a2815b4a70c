using Microsoft.EntityFrameworkCore;

namespace Verdict.RuleEngine.EntityFrameworkCore.SqlServer;

/// <summary>
/// Registers the SQLServer provider and wires guard interceptors. The connection string is an
/// opaque value (secret-safe) and should come from configuration; it is never logged by this
/// client. Interceptors are added after the provider has been configured.
/// </summary>
public static class SqlServerRuleEngineExtensions
{
    /// <summary>
    /// Registers the SQLServer provider and application-layer guard interceptors into
    /// <paramref name="builder"/>, taking migrations from this assembly and keeping the
    /// migration history table in the rule_engine schema.
    /// </summary>
    /// <param name="builder">The options builder to configure.</param>
    /// <param name="connectionString">The opaque connection string, usually from configuration.</param>
    /// <param name="configure">An optional extra hook to further customise the SQLServer options.</param>
    /// <returns>The same builder, so calls can be chained.</returns>
    public static DbContextOptionsBuilder UseVerdictSqlServer(
        this DbContextOptionsBuilder builder,
        string connectionString,
        Action<Microsoft.EntityFrameworkCore.Infrastructure.SqlServerDbContextOptionsBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Whitespace is rejected here so a blank configuration value fails at startup rather than
        // on first connection.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        builder.UseSqlServer(
            connectionString,
            o =>
            {
                // Migrations live in this provider assembly, not the one holding
                // RuleEngineDbContext, so EF must be told where to look. The history table sits in
                // rule_engine so it shares the engine's schema.
                o.MigrationsAssembly(typeof(SqlServerRuleEngineExtensions).Assembly.GetName().Name!)
                    .MigrationsHistoryTable("__ef_migrations", "rule_engine");
                // The caller's hook runs last, so it can override the migrations settings made
                // above.
                configure?.Invoke(o);
            });

        // These interceptors are added on every call, so calling this twice on one builder
        // registers each guard twice.
        builder.AddInterceptors(
            new ImmutabilityInterceptor(),
            new AppendOnlyInterceptor());

        return builder;
    }

    /// <summary>
    /// Convenience overload for the typed context, returning the generic builder so the
    /// typed options can be used directly.
    /// </summary>
    public static DbContextOptionsBuilder<RuleEngineDbContext> UseVerdictSqlServer(
        this DbContextOptionsBuilder<RuleEngineDbContext> builder,
        string connectionString,
        Action<Microsoft.EntityFrameworkCore.Infrastructure.SqlServerDbContextOptionsBuilder>? configure = null)
    {
        ((DbContextOptionsBuilder)builder).UseVerdictSqlServer(connectionString, configure);
        // The non-generic call mutates the same builder instance, so returning the typed one keeps
        // chaining typed.
        return builder;
    }
}
