/*
 * Holds one sender identity with its signature; because every property is init-only, a changed
 * profile is stored as a new instance.
 */
namespace MelsaTro.Tools.Modules.Email;

public sealed class EmailSenderProfile
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string FromAddress { get; init; } = string.Empty;
    public string? FromDisplayName { get; init; }
    public string? SignatureContent { get; init; }
    public bool IsDefault { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Null marks a global profile.
    /// </summary>
    public int? UneId { get; init; }
    public bool IsGlobal => !UneId.HasValue;
}
