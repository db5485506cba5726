using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>The mockup-preview page: a finished sheet opened out of its file — held
/// and checked only, never printed — with its verdict in beside what actually
/// happened. The machine words stay behind as each outcome's tooltip, and the
/// save line names the FILE, so the window title never repeats the wording. Ownership:
/// the savers are the only writers of this page's words, so
/// their keys are the one place the words are written.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsSheetStringKeys
{
    /// <summary>The working line, then the outcome banner: a path that finished carries the
    /// file's own path, and a verdict's RULE NAME — the whole printing vocabulary, never a
    /// word of framing on top of the artwork.</summary>
    public static readonly ResourceKey Saving = ResourceKey.For("barcode-labels.sheet.saving");
    /// <summary>
    /// The test-sheet variant of the saving line, which the summary below names by its run.
    /// </summary>
    public static readonly ResourceKey SavingTestSheet = ResourceKey.For("barcode-labels.sheet.saving-test-sheet");
    /// <summary>
    /// The keep-open and no-going-back words for the save, matching the print window's sending
    /// keys.
    /// </summary>
    public static readonly ResourceKey SavingKeep = ResourceKey.For("barcode-labels.sheet.saving-keep");
    public static readonly ResourceKey SavingNoBack = ResourceKey.For("barcode-labels.sheet.saving-no-back");
    /// <summary>
    /// The saved title and its body text.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("barcode-labels.sheet.saved");
    public static readonly ResourceKey SavedText = ResourceKey.For("barcode-labels.sheet.saved-text");

    /// <summary>One budget's preview: the test sheet's run NAMED — "Test sheet: {0}"
    /// — so a cashier who printed the wrong budget can tell the wins apart;
    /// the pager's overall figures close it ("3 pages").</summary>
    public static readonly ResourceKey SavedTestText = ResourceKey.For("barcode-labels.sheet.saved-test-text");
    /// <summary>
    /// The pending state's title and body text.
    /// </summary>
    public static readonly ResourceKey Pending = ResourceKey.For("barcode-labels.sheet.pending");
    public static readonly ResourceKey PendingText = ResourceKey.For("barcode-labels.sheet.pending-text");

    /// <summary>The print window's own honest refusal, surfaced in its open action (Print
    /// sheet IS open print-companion) — shield-only, never a modal.</summary>
    public static readonly ResourceKey OpenFailed = ResourceKey.For("barcode-labels.sheet.open-failed");

    /// <summary>The SHEET button's copy-the-path failure — shield-only, on that surface's own
    /// timeout, never a modal (a clipboard needs nothing about external software).</summary>
    public static readonly ResourceKey CopyFailed = ResourceKey.For("barcode-labels.sheet.copy-failed");
}
