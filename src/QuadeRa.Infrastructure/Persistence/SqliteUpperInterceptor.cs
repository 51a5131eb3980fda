using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace QuadeRa.Infrastructure.Persistence;

/// <summary>
/// SQLite's own upper() folds ASCII letters only, so searches through ToUpper() missed "Łódź".
/// Each opened connection gets an upper() that folds as ToUpperInvariant.
/// </summary>
public sealed class SqliteUpperInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// A SQLite function exists only on the connection that registered it, so every opened
    /// connection must register upper() again. A null argument returns null, as SQL NULL expects.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        => ((SqliteConnection)connection).CreateFunction("upper", (string? value) => value?.ToUpperInvariant(), isDeterministic: true);

    /// <summary>
    /// Registration is synchronous, so the async path reuses the sync override and completes at
    /// once.
    /// </summary>
    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        ConnectionOpened(connection, eventData);
        return Task.CompletedTask;
    }
}
