/*
 * Builds a service provider from AddNopStandIn with the plug-in's assembly, points it at a new
 * SQLite file in the temp folder, creates that database and applies the plug-in's up migrations.
 * Tests then read rows through Query. The connection string is a static on DataSettingsManager
 * that SqliteQuery also reads, and test parallelization is turned off so instances run one at a
 * time. Dispose disposes the provider, then deletes the file.
 */
using MelveVo.Plugin.Payments.BarionPayment;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Web.Framework.Infrastructure.Extensions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BarionPayment.Tests;

/// <summary>
/// The host library's services and the plug-in on a fresh SQLite database, without a web host.
/// </summary>
/// <summary>
/// Reads the first column of a query's rows from the current database.
/// </summary>
public sealed class SqliteQuery : IDisposable
{
    /// <summary>
    /// The connection string is read when the object is created, so it must come after TestServices
    /// has set it.
    /// </summary>
    private readonly SqliteConnection _connection = new(DataSettingsManager.ConnectionString);

    public List<string> Rows(string sql)
    {
        // Opens on the first call only, so later calls reuse the open connection.
        if (_connection.State != System.Data.ConnectionState.Open)
            _connection.Open();
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetValue(0)?.ToString());
        return rows;
    }

    public void Dispose() => _connection.Dispose();
}

public sealed class TestServices : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"barion-test-{Guid.NewGuid():N}.db");

    public TestServices()
    {
        // With pooling off, disposing a connection closes the file, so File.Delete in Dispose can
        // remove it.
        DataSettingsManager.ConnectionString = $"Data Source={_file};Pooling=False";
        var configuration = new ConfigurationBuilder().AddInMemoryCollection().Build();
        Provider = new ServiceCollection().AddNopStandIn(configuration, typeof(BarionPaymentProcessor).Assembly).BuildServiceProvider();
        EngineContext.Initialize(Provider);
        DataSettingsManager.CreateDatabase();
        // Only migrations from the plug-in's assembly are applied.
        Provider.GetRequiredService<IMigrationManager>().ApplyUpMigrations(typeof(BarionPaymentProcessor).Assembly);
    }

    public ServiceProvider Provider { get; }

    public List<string> Query(string sql)
    {
        using var database = new SqliteQuery();
        return database.Rows(sql);
    }

    public void Dispose()
    {
        Provider.Dispose();
        File.Delete(_file);
    }
}
