using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>
/// Rejects a save while a tracked <typeparamref name="TEntity"/> is in one of the rejected states,
/// before anything reaches the database.
/// </summary>
public abstract class GuardInterceptor<TEntity>(string table, params EntityState[] rejected)
    : SaveChangesInterceptor where TEntity : class
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Check(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Check(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void Check(DbContext? context)
    {
        var entry = context?.ChangeTracker.Entries<TEntity>().FirstOrDefault(e => rejected.Contains(e.State));
        if (entry is not null)
            throw new InvalidOperationException($"Rows of {table} cannot be {entry.State.ToString().ToLowerInvariant()}.");
    }
}

/// <summary>A connector version, once written, never changes; versions may still be added and deleted.</summary>
public sealed class ImmutabilityInterceptor()
    : GuardInterceptor<ConnectorVersion>("rule_engine.connector_versions", EntityState.Modified);

/// <summary>The audit log is append-only: its rows are neither changed nor deleted.</summary>
public sealed class AppendOnlyInterceptor()
    : GuardInterceptor<AuditLogEntry>("rule_engine.audit_log", EntityState.Modified, EntityState.Deleted);
