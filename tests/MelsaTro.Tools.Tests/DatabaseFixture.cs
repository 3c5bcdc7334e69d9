using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using MelsaTro.Tools.Core.Configuration;
using MelsaTro.Tools.Core.Infrastructure;
using MelsaTro.Tools.Core.Logging;
using SqlServerStandIn;
using Xunit;

namespace MelsaTro.Tools.Tests;

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}

/// <summary>
/// Starts the SQL Server stand-in with the project's schema on a free port of this machine and
/// points the repositories' connection strings at it.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    private readonly TdsServer _server = new();

    public DatabaseFixture()
    {
        _server.Engine.RunScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MelsaTroTools.sql")));
        var port = _server.Start("localhost", 0);
        var connectionString = $"Data Source=localhost,{port};Initial Catalog=MelsaTroTools;User ID=tools;Password=tools";
        RepositoryBase.ConnectionString = connectionString;
        GlobalConfigRepository.ConnectionString = connectionString;
        AppLogRepository.ConnectionString = connectionString;
    }

    /// <summary>Runs a test's own SQL with its values as parameters; returns the first value read.</summary>
    public object? Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = RepositoryBase.CreateConnection();
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteScalar();
    }

    /// <summary>Calls a stored procedure as EmailClientView does; returns the first column of its rows.</summary>
    public List<string> Procedure(string name, params (string Name, object? Value)[] parameters)
    {
        using var connection = RepositoryBase.CreateConnection();
        connection.Open();
        using var command = new SqlCommand(name, connection) { CommandType = CommandType.StoredProcedure };
        foreach (var (parameter, value) in parameters)
            command.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(reader.GetString(0));
        return values;
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        _server.Dispose();
    }
}
