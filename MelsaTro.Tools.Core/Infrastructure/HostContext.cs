using System;

namespace MelsaTro.Tools.Core.Infrastructure;

/// <summary>
/// Singleton that holds the active company (condomínio).
/// The host form updates it; every module reads from it.
/// </summary>
public sealed class HostContext
{
    private static readonly HostContext _instance = new();
    public static HostContext Instance => _instance;

    private HostContext() { }

    /// <summary>
    /// Null means no company is selected; setting these properties directly skips
    /// CurrentUneChanged.
    /// </summary>
    public int?   CurrentUneId   { get; set; }
    public string CurrentUneName { get; set; } = string.Empty;

    /// <summary>Fires whenever the active company changes.</summary>
    public event EventHandler? CurrentUneChanged;

    public void SetCurrentUne(int? id, string name)
    {
        CurrentUneId   = id;
        CurrentUneName = name;
        // Handlers run synchronously on the caller's thread, after both properties are already
        // updated, so they can read the new values.
        CurrentUneChanged?.Invoke(this, EventArgs.Empty);
    }
}
