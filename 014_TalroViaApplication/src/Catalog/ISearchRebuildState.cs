namespace TalroVia.Application.Catalog;

/// <summary>What the screens read of a running search rebuild: whether it runs, how far it has got, and whether it failed.</summary>
public interface ISearchRebuildState
{
    /// <summary>Raised whenever the rebuild starts, reports progress or finishes.</summary>
    event EventHandler? Changed;

    /// <summary>Whether a rebuild is running.</summary>
    bool IsRunning { get; }

    /// <summary>The last progress the rebuild reported.</summary>
    SearchReindexProgress Progress { get; }

    /// <summary>Whether the last rebuild failed.</summary>
    bool Failed { get; }
}
