using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The wording of the barcode labels' pack picker: its name, how an option is shown, and the
/// reasons a pack is left behind.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsLevelStringKeys
{
    /// <summary>The name of the pack picker.</summary>
    public static readonly ResourceKey PickerName = ResourceKey.For("labels.packs.picker-name");

    /// <summary>How one option in the picker is shown.</summary>
    public static readonly ResourceKey Option = ResourceKey.For("labels.packs.option");

    /// <summary>A pack that could not be read.</summary>
    public static readonly ResourceKey UnknownPack = ResourceKey.For("labels.packs.unknown");

    /// <summary>A pack that has been withdrawn.</summary>
    public static readonly ResourceKey Withdrawn = ResourceKey.For("labels.packs.withdrawn");

    /// <summary>A pack that is not sold.</summary>
    public static readonly ResourceKey NotSold = ResourceKey.For("labels.packs.not-sold");

    /// <summary>A pack that was not given a sale price.</summary>
    public static readonly ResourceKey NoPrice = ResourceKey.For("labels.packs.no-price");

    /// <summary>A pack that carries no barcode.</summary>
    public static readonly ResourceKey NoBarcode = ResourceKey.For("labels.packs.no-barcode");

    /// <summary>A pack held back because it was withdrawn.</summary>
    public static readonly ResourceKey HoldWithdrawn = ResourceKey.For("labels.packs.hold-withdrawn");

    /// <summary>A pack held back because its code was not drawn.</summary>
    public static readonly ResourceKey HoldCodeNotDrawn = ResourceKey.For("labels.packs.hold-code-not-drawn");
}

/// <summary>
/// The wording of the barcode labels' settings page: its chip, the printer languages and the
/// connections.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsPageStringKeys
{
    /// <summary>The chip's name while nothing is loaded.</summary>
    public static readonly ResourceKey ChipNoneName = ResourceKey.For("barcode-labels.page.chip-none-name");

    /// <summary>The chip's detail while nothing is loaded.</summary>
    public static readonly ResourceKey ChipNoneDetail = ResourceKey.For("barcode-labels.page.chip-none-detail");

    /// <summary>The chip's note while nothing is loaded.</summary>
    public static readonly ResourceKey ChipNoneNote = ResourceKey.For("barcode-labels.page.chip-none-note");

    /// <summary>The chip's note while only what was sent is loaded.</summary>
    public static readonly ResourceKey ChipSentOnlyNote = ResourceKey.For("barcode-labels.page.chip-sent-only-note");

    /// <summary>The chip's note once everything is ready.</summary>
    public static readonly ResourceKey ChipReadyNote = ResourceKey.For("barcode-labels.page.chip-ready-note");

    /// <summary>The chip's detail.</summary>
    public static readonly ResourceKey ChipDetail = ResourceKey.For("barcode-labels.page.chip-detail");

    /// <summary>What TSPL is called on the settings page.</summary>
    public static readonly ResourceKey LanguageTspl = ResourceKey.For("barcode-labels.page.language-tspl");

    /// <summary>What ZPL is called on the settings page.</summary>
    public static readonly ResourceKey LanguageZpl = ResourceKey.For("barcode-labels.page.language-zpl");

    /// <summary>What ESC/POS is called on the settings page.</summary>
    public static readonly ResourceKey LanguageEscPos = ResourceKey.For("barcode-labels.page.language-escpos");

    /// <summary>The USB connection.</summary>
    public static readonly ResourceKey ConnectionUsb = ResourceKey.For("barcode-labels.page.connection-usb");

    /// <summary>The network connection.</summary>
    public static readonly ResourceKey ConnectionNetwork = ResourceKey.For("barcode-labels.page.connection-network");

    /// <summary>The Windows printer.</summary>
    public static readonly ResourceKey ConnectionWindows = ResourceKey.For("barcode-labels.page.connection-windows");

    /// <summary>The Bluetooth connection.</summary>
    public static readonly ResourceKey ConnectionBluetooth = ResourceKey.For("barcode-labels.page.connection-bluetooth");

    /// <summary>The chip as a screen reader gets it.</summary>
    public static readonly ResourceKey ChipAccessibleName = ResourceKey.For("barcode-labels.page.chip-accessible-name");
}
