using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// The score names these values, so a stored score written before a value existed still means something real — add
/// to the end, never renumber, and say whose words each one is by naming them out loud where the pain store sets it.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public enum QuickScanMode
{
    /// <summary>A code needs a count, so the tile just waits for one.</summary>
    Steps = 1,

    /// <summary>Each code is a sale of one on its own — the mode that exists because the shortcut does.</summary>
    KeepScanning = 2
}
