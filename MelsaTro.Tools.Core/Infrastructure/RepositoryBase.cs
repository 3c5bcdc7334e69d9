using System;
using System.Data.SqlClient;

namespace MelsaTro.Tools.Core.Infrastructure;

/// <summary>
/// Shared connection factory for repositories.
/// ConnectionString must be set once before use.
/// </summary>
public static class RepositoryBase
{
    /// <summary>
    /// Separate from the connection strings of the logging and config repositories; each must be
    /// set on its own.
    /// </summary>
    public static string? ConnectionString { get; set; }

    /// <summary>
    /// Returns an unopened connection that the caller owns and must open and dispose.
    /// </summary>
    public static SqlConnection CreateConnection()
    {
        if (string.IsNullOrWhiteSpace(ConnectionString))
            throw new InvalidOperationException("RepositoryBase.ConnectionString no está inicializada.");
        return new SqlConnection(ConnectionString);
    }
}
