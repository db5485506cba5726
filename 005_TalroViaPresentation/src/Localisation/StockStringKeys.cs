namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys under <c>stock.*</c> - the shared path read by the physical
/// count, every receipt document and the paste preprocessor.
///
/// Every string here is licensed by the wording register:
/// the tracking attribute labels, the paste guidance with both predicates. The
/// guidance is promoted - the paste page's four simplifications are Specialized and
/// Registered - so it is NOT FIGMA STUB and needs neither Working-None entry
/// nor a coverage traceability row, unlike the packing slip's screen-only strings.
///
/// Plain English: the label is the one a person reads on a
/// stored scale, an expiry date, a batch card - never the engineering word for
/// the same attribute.
/// </summary>
public static class StockStringKeys
{
    /// <summary>The expiry-tracking attribute's label.</summary>
    public static readonly ResourceKey TrackingExpiry = ResourceKey.For("stock.tracking.expiry");

    /// <summary>The batch-tracking attribute's label.</summary>
    public static readonly ResourceKey TrackingBatch = ResourceKey.For("stock.tracking.batch");

    /// <summary>The serial-tracking attribute's label.</summary>
    public static readonly ResourceKey TrackingSerial = ResourceKey.For("stock.tracking.serial");

    /// <summary>The paste page's description line - why the page asks its
    /// confirmations, both branches on one sentence.</summary>
    public static readonly ResourceKey PasteCheck = ResourceKey.For("stock.paste.check");

    /// <summary>The paste page's summary over the left column, with {total} and
    /// {errors}. The "copy a template and fix the rows"
    /// column still waits on the credit-note and transfer specs.</summary>
    public static readonly ResourceKey PasteSummary = ResourceKey.For("stock.paste.summary");

    /// <summary>The line simplification, ready state: "{product} - {n}", with {product},
    /// {quantity} and {count}.</summary>
    public static readonly ResourceKey PasteLineReady = ResourceKey.For("stock.paste.line_ready");

    /// <summary>The line simplification, repeated state: the same line's second
    /// occurrence, with {product}, {quantity} and {count}.</summary>
    public static readonly ResourceKey PasteLineRepeated = ResourceKey.For("stock.paste.line_repeated");

    /// <summary>The one primary action, with {rows} (the do-less simplification).
    /// Always reachable: the preview accepts every non-empty paste, failures
    /// included; acceptance reports the per-row failures back (the
    /// "fix errors, try again" loop).</summary>
    public static readonly ResourceKey PasteAccept = ResourceKey.For("stock.paste.accept");

    /// <summary>The date box's "open the calendar" button label.</summary>
    public static readonly ResourceKey DateOpenCalendar = ResourceKey.For("stock.date.open_calendar");

    /// <summary>The document editor's close question - the reason, the three
    /// outcomes.</summary>
    public static readonly ResourceKey DocumentUnsaved = ResourceKey.For("stock.document.unsaved");

    /// <summary>The document editor's close question when there is nothing to save -
    /// the referent and the outcomes.</summary>
    public static readonly ResourceKey DocumentNothingToSave = ResourceKey.For("stock.document.nothing_to_save");
}
