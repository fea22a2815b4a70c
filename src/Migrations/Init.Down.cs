/*
 * Undoes the Init migration by dropping nine tables from the rule_engine schema, one DropTable
 * operation each, run in the order written when EF Core rolls the database back past Init.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Verdict.RuleEngine.EntityFrameworkCore;

#nullable disable

namespace Verdict.RuleEngine.EntityFrameworkCore.SqlServer.Migrations
{
    /// <inheritdoc />
    public partial class Init : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every drop names the rule_engine schema; leaving it out would target the database's
            // default schema instead.
            migrationBuilder.DropTable(
                name: "audit_log",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "connector_versions",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "contract_schemas",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "execution_traces",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "recorded_exchanges",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "ruleset_test_runs",
                schema: "rule_engine");

            migrationBuilder.DropTable(
                name: "ruleset_versions",
                schema: "rule_engine");

            // If any foreign keys point at connectors or rulesets, moving these two drops earlier
            // would make SQL Server reject them while the referencing tables still exist.
            migrationBuilder.DropTable(
                name: "connectors",
                schema: "rule_engine");

            // rulesets is dropped last, after both ruleset_versions and ruleset_test_runs.
            migrationBuilder.DropTable(
                name: "rulesets",
                schema: "rule_engine");
        }
    }
}
