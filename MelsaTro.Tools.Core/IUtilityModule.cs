namespace MelsaTro.Tools.Core;

public enum UtilityCategory
{
    General,
    Email,
    Reporting,
    DataExport,
    Maintenance,
    Taxes,
    Miscellaneous
}

public interface IUtilityModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    UtilityCategory Category { get; }
    /// <summary>
    /// Sorts the modules within their category on the host's home view.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Returns object so the contract carries no UI framework dependency; the host casts it.
    /// </summary>
    object CreateView();
}
