/*
 * Sets up the rule_engine schema in SQL Server: it first creates eight tables that each hold only
 * a GUID id primary key, then a connector_versions table tied to connectors by a foreign key. The
 * order matters, since that foreign key needs connectors to exist already.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Verdict.RuleEngine.EntityFrameworkCore;

#nullable disable

namespace Verdict.RuleEngine.EntityFrameworkCore.SqlServer.Migrations;

/// <inheritdoc />
[DbContext(typeof(RuleEngineDbContext))]
[Migration("20260829232211_Init")]
public partial class Init : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The schema must exist before any table can be created inside it.
        migrationBuilder.EnsureSchema(name: "rule_engine");

        // Each constraint name is built from the table name, so "rulesets" gets primary key
        // "pk_rulesets".
        foreach (var name in new[] { "rulesets", "ruleset_versions", "ruleset_test_runs", "connectors", "contract_schemas", "execution_traces", "recorded_exchanges", "audit_log" })
        {
            migrationBuilder.CreateTable(
                name: name,
                schema: "rule_engine",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table => table.PrimaryKey("pk_" + name, x => x.id));
        }

        migrationBuilder.CreateTable(
            name: "connector_versions",
            schema: "rule_engine",
            columns: table => new
            {
                connector_id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                version = table.Column<int>(type: "int", nullable: false),
                definition = table.Column<string>(type: "nvarchar(max)", nullable: true)
            },
            constraints: table =>
            {
                // The composite key allows one row per version number per connector, so
                // (connector, 1) and (connector, 2) can coexist but a second (connector, 1) is
                // rejected.
                table.PrimaryKey("pk_connector_versions", x => new { x.connector_id, x.version });
                // NULL passes, and any other value must make ISJSON return 1.
                table.CheckConstraint("ck_connector_versions_definition_json", "[definition] IS NULL OR ISJSON([definition]) = 1");
                // Restrict means a connector cannot be deleted while version rows still reference
                // it.
                table.ForeignKey(
                    name: "fk_connector_versions_connectors",
                    column: x => x.connector_id,
                    principalSchema: "rule_engine",
                    principalTable: "connectors",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });
    }
}
