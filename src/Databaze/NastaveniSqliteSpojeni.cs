/*
 * Configures each newly opened, writable SQLite connection when EF Core notifies this interceptor:
 * it switches the journal to DELETE mode, checks that the switch worked, then sets FULL
 * synchronisation. The synchronous and asynchronous paths run the same steps in the same order,
 * and an exception thrown here fails the open.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Účetní.Databaze;

/// <summary>
/// Nastaví režim žurnálu a synchronizace SQLite každému nově otevřenému zapisovatelnému spojení.
/// </summary>
internal sealed class NastaveniSqliteSpojeni : DbConnectionInterceptor
{
    /// <summary>
    /// The class has no instance state, so this one shared instance can be registered wherever
    /// needed.
    /// </summary>
    internal static readonly NastaveniSqliteSpojeni Instance = new();

    public override void ConnectionOpened(
        DbConnection connection,
        ConnectionEndEventData eventData) =>
        Nastavit(connection);

    public override async Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        // Connections that are not SQLite, and those opened with Mode=ReadOnly, are left
        // unchanged.
        if (connection is not SqliteConnection sqliteConnection ||
            new SqliteConnectionStringBuilder(sqliteConnection.ConnectionString).Mode ==
                SqliteOpenMode.ReadOnly)
            return;

        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=DELETE";

        string journalMessage = Convert.ToString(
            await command.ExecuteScalarAsync(cancellationToken))!;

        if (!string.Equals(journalMessage, "delete", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"SQLite nelze přepnout do režimu DELETE (aktuální režim: {journalMessage}).");

        // Runs only after DELETE mode is confirmed, and its result is not checked.
        command.CommandText = "PRAGMA synchronous=FULL";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Same steps as ConnectionOpenedAsync, but blocking; being internal and static, it can also be
    /// called without the interceptor.
    /// </summary>
    internal static void Nastavit(DbConnection connection)
    {
        if (connection is not SqliteConnection sqliteConnection ||
            new SqliteConnectionStringBuilder(sqliteConnection.ConnectionString).Mode ==
                SqliteOpenMode.ReadOnly)
            return;

        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=DELETE";

        string journalMessage = Convert.ToString(command.ExecuteScalar())!;

        if (!string.Equals(journalMessage, "delete", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"SQLite nelze přepnout do režimu DELETE (aktuální režim: {journalMessage}).");

        command.CommandText = "PRAGMA synchronous=FULL";
        command.ExecuteNonQuery();
    }
}
