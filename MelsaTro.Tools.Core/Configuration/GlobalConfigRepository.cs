/*
 * Stores and fetches per-key settings for one fixed application id in a SQL Server table. Each
 * call opens its own connection from a static connection string that callers must assign first.
 * GetValueAsync reads one value by key, optionally narrowed by section. SetValueAsync inserts or
 * updates a key and section pair with a single MERGE statement. The entry type mirrors a row's
 * columns, but both methods take and return plain strings.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaTro.Tools.Core.Configuration;

public sealed class GlobalConfigEntry
{
    public int     IdSetting  { get; init; }
    public int     IdApp      { get; init; }
    public string  KeySetting { get; init; } = string.Empty;
    public string? Value      { get; init; }
    public string? Section    { get; init; }
}

/// <summary>
/// Reads and writes entries in the [Core].[App.Config] table.
/// All queries are scoped to IdApp = <see cref="ToolsAppId"/>.
/// Connection string must be set before use.
///
/// [Core].[App.Config] columns used here:
///   IdApp | KeySetting | Value | Section
/// </summary>
public static class GlobalConfigRepository
{
    // IdApp assigned to Tools in [Core].[App.Config].
    private const int ToolsAppId = 8;

    public static string? ConnectionString { get; set; }

    private static SqlConnection CreateConnection()
    {
        // Whitespace-only strings are rejected just like null, so a blank setting fails here with
        // InvalidOperationException instead of later when the connection opens.
        if (string.IsNullOrWhiteSpace(ConnectionString))
            throw new InvalidOperationException(
                "GlobalConfigRepository.ConnectionString no está inicializada.");
        return new SqlConnection(ConnectionString);
    }

    /// <summary>
    /// Returns the Value for the given key, or null if the key does not exist.
    /// </summary>
    public static async Task<string?> GetValueAsync(
        string key,
        string? section = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandType = CommandType.Text;

        // The section filter is appended only when a section is given. With a null section, any
        // row with the key can match, and TOP 1 without ORDER BY leaves the choice of row to the
        // server.
        command.CommandText = """
            SELECT TOP 1 [Value]
            FROM [Core].[App.Config]
            WHERE [IdApp] = @IdApp AND [KeySetting] = @KeySetting
            """ + (section is not null ? " AND [Section] = @Section" : string.Empty);

        command.Parameters.AddWithValue("@IdApp",      ToolsAppId);
        command.Parameters.AddWithValue("@KeySetting", key);
        if (section is not null)
            command.Parameters.AddWithValue("@Section", section);

        object? result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when no row matches and DBNull for a NULL Value column.
        // The cast turns both into null, so callers cannot tell a missing key from a stored NULL.
        return result as string;
    }

    /// <summary>
    /// Inserts or updates a config entry for the given key within its section.
    /// </summary>
    public static async Task SetValueAsync(
        string key,
        string? value,
        string? section = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.CommandType = CommandType.Text;

        // The ON clause treats two NULL sections as equal, since a plain equality test is never
        // true for NULL. Without that branch, every null-section write would miss the existing row
        // and insert a duplicate.
        command.CommandText = """
            MERGE [Core].[App.Config] AS Target
            USING (SELECT @IdApp AS IdApp, @KeySetting AS KeySetting) AS Source
            ON Target.IdApp = Source.IdApp AND Target.KeySetting = Source.KeySetting
                AND (Target.[Section] = @Section OR (Target.[Section] IS NULL AND @Section IS NULL))
            WHEN MATCHED THEN
                UPDATE SET [Value] = @Value, [Section] = @Section
            WHEN NOT MATCHED THEN
                INSERT (IdApp, KeySetting, [Value], [Section])
                VALUES (@IdApp, @KeySetting, @Value, @Section);
            """;

        command.Parameters.AddWithValue("@IdApp",      ToolsAppId);
        command.Parameters.AddWithValue("@KeySetting", key);
        // DBNull.Value is required because a parameter whose value is a CLR null is not sent to
        // the server, and the statement would then fail for a missing parameter.
        command.Parameters.AddWithValue("@Value",      (object?)value    ?? DBNull.Value);
        command.Parameters.AddWithValue("@Section",    (object?)section  ?? DBNull.Value);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
