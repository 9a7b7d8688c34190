/*
 * Builds SqlKata query factories, each on a new SQL Server connection made from the shared
 * connection string, and adds a Dapper extension that runs plain SQL on a factory's connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SqlKata.Compilers;
using SqlKata.Execution;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// Query factory on the SQL Server database that the connection string names.
/// </summary>
public static class QueryFactoryProvider
{
    public static string? ConnectionString { get; set; }

    public static QueryFactory Create()
    {
        return new QueryFactory(new SqlConnection(ConnectionString), new SqlServerCompiler());
    }

    /// <summary>
    /// Returns the affected row count that Dapper reports; the cancellation token reaches the
    /// command through the command definition.
    /// </summary>
    public static Task<int> StatementAsync(this QueryFactory database, string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        return database.Connection.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
    }
}
