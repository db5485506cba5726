using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// One addition, made ready to be finished: its items, how it is recorded, who approved it, and how it
/// treats what is incomplete or already in the shop.
/// </summary>
[EditionFeature(Feature.ImportData)]
internal sealed record AddPlan(
    IReadOnlyList<AddLibraryItem> Items, ImportRecordKind? Kind, string Label, Guid ClientKey,
    Guid? ApprovedBy, bool AllowNoPrice, int Skipped,
    IReadOnlySet<Guid>? IncompleteItems = null, Action<AddLibraryProgress>? Progress = null,
    bool SkipAlreadyInShop = false);
