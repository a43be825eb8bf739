/*
 * Defines a FluentMigrator migration that nopCommerce runs to set up storage for the plugin's
 * payment transactions and refunds. Up creates both entity tables through nopCommerce's
 * CreateTableIfNotExists helper, then adds indexes to each. Every index is guarded by an existence
 * check against the live schema, using the same name string for the check and the creation. Down
 * removes the refund table and then the transaction table, each only when present.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Payments.BarionPayment.Domain;

namespace MelveVo.Plugin.Payments.BarionPayment.Data;

/// <summary>
/// Base schema migration for the Barion Payment plugin.
/// Creates the transaction and refund tracking tables.
/// Fully idempotent — safe to re-run on any install or upgrade.
/// </summary>
[NopMigration("2026/10/22 18:00:00:0000000", "MelveVo.BarionPayment base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// These names must match the tables the data layer maps BarionTransaction and BarionRefund to,
    /// because the index checks and Down address tables by these strings while creation goes by
    /// entity type.
    /// </summary>
    private const string TransactionTable = "ZENDATRA_BarionTransaction";
    private const string RefundTable = "ZENDATRA_BarionRefund";

    public override void Up()
    {
        // Create tables if they don't exist
        this.CreateTableIfNotExists<BarionTransaction>();
        this.CreateTableIfNotExists<BarionRefund>();

        // Create indexes only if they don't exist (check before creating to avoid errors on re-run)
        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_PaymentId").Exists())
        {
            // Unique makes the database reject a second transaction row with a PaymentId already
            // stored.
            Create.Index($"IX_{TransactionTable}_PaymentId")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.PaymentId)).Ascending()
                .WithOptions().Unique();
        }

        // Renaming any index here would make its check miss the index already on disk and add a
        // second index over the same columns.
        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_CustomerId")
            .Exists())
        {
            Create.Index($"IX_{TransactionTable}_CustomerId")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.CustomerId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_CreatedOnUtc")
            .Exists())
        {
            Create.Index($"IX_{TransactionTable}_CreatedOnUtc")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.CreatedOnUtc)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_Status")
            .Exists())
        {
            Create.Index($"IX_{TransactionTable}_Status")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // CustomerId leads, so this serves queries that filter by customer and then range or sort
        // by CreatedOnUtc. Swapping the column order would lose the customer-first lookup.
        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_CustomerId_CreatedOnUtc")
            .Exists())
        {
            Create.Index($"IX_{TransactionTable}_CustomerId_CreatedOnUtc")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.CustomerId)).Ascending()
                .OnColumn(nameof(BarionTransaction.CreatedOnUtc)).Ascending()
                .WithOptions().NonClustered();
        }

        // OrderId has no index of its own, so lookups by order rely on it being the leading column
        // here.
        if (!Schema.Table(TransactionTable).Index($"IX_{TransactionTable}_OrderId_CreatedOnUtc")
            .Exists())
        {
            Create.Index($"IX_{TransactionTable}_OrderId_CreatedOnUtc")
                .OnTable(TransactionTable)
                .OnColumn(nameof(BarionTransaction.OrderId)).Ascending()
                .OnColumn(nameof(BarionTransaction.CreatedOnUtc)).Ascending()
                .WithOptions().NonClustered();
        }

        // The name says BarionTransactionId while the column is TransactionId; the name is only an
        // identifier and must stay as is for the check to keep finding it.
        if (!Schema.Table(RefundTable).Index($"IX_{RefundTable}_BarionTransactionId").Exists())
        {
            Create.Index($"IX_{RefundTable}_BarionTransactionId")
                .OnTable(RefundTable)
                .OnColumn(nameof(BarionRefund.TransactionId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(RefundTable).Index($"IX_{RefundTable}_Status").Exists())
        {
            Create.Index($"IX_{RefundTable}_Status")
                .OnTable(RefundTable)
                .OnColumn(nameof(BarionRefund.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(RefundTable).Index($"IX_{RefundTable}_RefundId").Exists())
        {
            Create.Index($"IX_{RefundTable}_RefundId")
                .OnTable(RefundTable)
                .OnColumn(nameof(BarionRefund.RefundTransactionId)).Ascending()
                .WithOptions().NonClustered();
        }
    }

    /// <summary>
    /// Dropping a table also drops its indexes, so none are deleted separately.
    /// </summary>
    public override void Down()
    {
        // Drop tables in reverse order if they exist
        if (Schema.Table(RefundTable).Exists())
            Delete.Table(RefundTable);

        if (Schema.Table(TransactionTable).Exists())
            Delete.Table(TransactionTable);
    }
}
