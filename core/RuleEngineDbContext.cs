using Microsoft.EntityFrameworkCore;

namespace Verdict.RuleEngine.EntityFrameworkCore;

/// <summary>
/// The rule engine's context. Its model maps the tables in the rule_engine schema with the names
/// that the provider migrations use, so the model and the migrations agree.
/// </summary>
public class RuleEngineDbContext(DbContextOptions<RuleEngineDbContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema("rule_engine");

        modelBuilder.Entity<Connector>(e =>
        {
            e.ToTable("connectors");
            e.HasKey(x => x.Id).HasName("pk_connectors");
            e.Property(x => x.Id).HasColumnName("id");
        });

        modelBuilder.Entity<ConnectorVersion>(e =>
        {
            e.ToTable("connector_versions", t => t.HasCheckConstraint(
                "ck_connector_versions_definition_json", "[definition] IS NULL OR ISJSON([definition]) = 1"));
            e.HasKey(x => new { x.ConnectorId, x.Version }).HasName("pk_connector_versions");
            e.Property(x => x.ConnectorId).HasColumnName("connector_id");
            e.Property(x => x.Version).HasColumnName("version");
            e.Property(x => x.Definition).HasColumnName("definition");
            e.HasOne<Connector>().WithMany().HasForeignKey(x => x.ConnectorId)
                .HasConstraintName("fk_connector_versions_connectors")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<AuditLogEntry>(e =>
        {
            e.ToTable("audit_log");
            e.HasKey(x => x.Id).HasName("pk_audit_log");
            e.Property(x => x.Id).HasColumnName("id");
        });
    }
}

public class Connector
{
    public Guid Id { get; set; }
}

/// <summary>One numbered version of a connector; once written it never changes.</summary>
public class ConnectorVersion
{
    public Guid ConnectorId { get; set; }
    public int Version { get; set; }
    public string? Definition { get; set; }
}

/// <summary>An audit log row; the log is append-only.</summary>
public class AuditLogEntry
{
    public Guid Id { get; set; }
}
