namespace MelsaTro.Tools.Core;

public enum UtilityCategory
{
    General,
    Email,
    Reporting,
    DataExport,
    Maintenance
}

public interface IUtilityModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    UtilityCategory Category { get; }
    /// <summary>
    /// Presumably used to sort modules within the host, though nothing here reads it.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Returns object so the contract carries no UI framework dependency; the host casts it.
    /// </summary>
    object CreateView();
}
