namespace TalroVia.Presentation.Localisation;


/// <summary>
/// Setup's label printer.
/// </summary>
public static class SetupHardwareLabelStringKeys
{
    /// <summary>Tab title.</summary>
    public static readonly ResourceKey Tab = ResourceKey.For("setup.hardware.label.tab");

    /// <summary>Title.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("setup.hardware.label.title");

    /// <summary>Caption.</summary>
    public static readonly ResourceKey Caption = ResourceKey.For("setup.hardware.label.caption");

    /// <summary>Which printer the label is printed on.</summary>
    public static readonly ResourceKey PrinterLabel = ResourceKey.For("setup.hardware.label.printer_label");

    /// <summary>
    /// Help for the label printer choice.
    /// </summary>
    public static readonly ResourceKey PrinterHint = ResourceKey.For("setup.hardware.label.printer_hint");

    /// <summary>When no printer is set up for labels.</summary>
    public static readonly ResourceKey PrinterNone = ResourceKey.For("setup.hardware.label.printer_none");

    /// <summary>Points at adding a printer.</summary>
    public static readonly ResourceKey AddHint = ResourceKey.For("setup.hardware.label.add_hint");

    /// <summary>Which language the words on the label come out in.</summary>
    public static readonly ResourceKey LanguageHint = ResourceKey.For("setup.hardware.label.language_hint");

    /// <summary>When there is no product label design yet.</summary>
    public static readonly ResourceKey NoDesign = ResourceKey.For("setup.hardware.label.no_design");

    /// <summary>The test.</summary>
    public static readonly ResourceKey TestTitle = ResourceKey.For("setup.hardware.label.test_title");

    /// <summary>
    /// Text of the test button.
    /// </summary>
    public static readonly ResourceKey TestButton = ResourceKey.For("setup.hardware.label.test_button");

    /// <summary>
    /// Help for the test.
    /// </summary>
    public static readonly ResourceKey TestHint = ResourceKey.For("setup.hardware.label.test_hint");

    /// <summary>The test's result beside the button.</summary>
    public static readonly ResourceKey TestSent = ResourceKey.For("setup.hardware.label.test_sent");

    /// <summary>
    /// Test result shown when the printer refuses. It is not the same key as PrinterRefused below.
    /// </summary>
    public static readonly ResourceKey TestRefused = ResourceKey.For("setup.hardware.label.test_refused");

    /// <summary>
    /// Test result shown when the printer is unsuitable for labels.
    /// </summary>
    public static readonly ResourceKey TestUnsuitable = ResourceKey.For("setup.hardware.label.test_unsuitable");

    /// <summary>When the chosen printer refuses.</summary>
    public static readonly ResourceKey PrinterRefused = ResourceKey.For("setup.hardware.label.printer_refused");

    /// <summary>Points at Products.</summary>
    public static readonly ResourceKey ProductsNote = ResourceKey.For("setup.hardware.label.products_note");

    /// <summary>The summary line.</summary>
    public static readonly ResourceKey Summary = ResourceKey.For("setup.hardware.label.summary");

    /// <summary>Searching the printers when there are many.</summary>
    public static readonly ResourceKey SearchHint = ResourceKey.For("setup.hardware.label.search_hint");

    /// <summary>
    /// Search words for the label printer list. It is one key, not a list.
    /// </summary>
    public static readonly ResourceKey SearchSynonyms = ResourceKey.For("setup.hardware.label.search_synonyms");
}
