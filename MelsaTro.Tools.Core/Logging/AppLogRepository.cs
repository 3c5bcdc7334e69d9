using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaTro.Tools.Core.Logging;

/// <summary>
/// Writes to [Core].[App.Log]. The connection string must be set before use.
///
/// [Core].[App.Log] columns used here:
///   - IdApp   int  — application identifier; Tools uses value 8.
///   - EventID int  — numeric event code.
///   - EventType nvarchar  — "Information" by default.
///   - EntryDate datetime  — populated by GETDATE().
///   - Message nvarchar(4000) — short human-readable description.
///   - HostName   — workstation that generated the entry.
///   - Account    — domain and Windows username.
///   - Data varbinary(max) — optional bytes; NULL when not available.
/// </summary>
public static class AppLogRepository
{
    // IdApp assigned to the Tools application in [Core].[App.Log].
    private const int ToolsAppId = 8;

    /// <summary>
    /// Each static class keeps its own connection string, so setting RepositoryBase or
    /// GlobalConfigRepository leaves this one unset.
    /// </summary>
    public static string? ConnectionString { get; set; }

    private static SqlConnection CreateConnection()
    {
        // Throwing here lands in the catch of WriteAsync, so an unset connection string makes
        // every write a silent no-op.
        if (string.IsNullOrWhiteSpace(ConnectionString))
            throw new InvalidOperationException("AppLogRepository.ConnectionString no está inicializada.");
        return new SqlConnection(ConnectionString);
    }

    /// <summary>
    /// Inserts a log row into [Core].[App.Log].
    /// All errors are silently swallowed so logging never crashes the app.
    /// </summary>
    public static async Task WriteAsync(
        int eventId,
        string eventType,
        string message,
        byte[]? data = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using SqlConnection connection = CreateConnection();
            // The cancellation token is honoured, but the resulting OperationCanceledException is
            // swallowed like any other error.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using SqlCommand command = connection.CreateCommand();
            command.CommandType = CommandType.Text;

            command.CommandText = """
                INSERT INTO [Core].[App.Log] (IdApp, EventID, EventType, EntryDate, [Message], HostName, Account, [Data])
                VALUES (@IdApp, @EventID, @EventType, GETDATE(), @Message, @HostName, @Account, @Data);
                """;

            string hostName = Environment.MachineName;
            string account  = $"{Environment.UserDomainName}\\{Environment.UserName}";

            command.Parameters.AddWithValue("@IdApp",     ToolsAppId);
            command.Parameters.AddWithValue("@EventID",   eventId);
            command.Parameters.AddWithValue("@EventType", eventType ?? "Information");
            // Fixed size 4000 matches the column, so a longer message is truncated client-side
            // rather than failing the insert.
            command.Parameters.Add("@Message",  SqlDbType.NVarChar, 4000).Value = message ?? string.Empty;
            command.Parameters.AddWithValue("@HostName",  hostName);
            // UserDomainName and UserName are combined into a non-null string, so the DBNull
            // branch is never reached.
            command.Parameters.AddWithValue("@Account",   account ?? (object)DBNull.Value);
            // Size -1 maps to varbinary(max); a null array is sent as SQL NULL, while an empty
            // array stays zero-length, not NULL.
            command.Parameters.Add("@Data", SqlDbType.VarBinary, -1).Value = (object?)data ?? DBNull.Value;

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Logging must never crash the application.
        }
    }
}
