namespace TalroVia.Presentation.ViewModels;

/// <summary>Presentation-ready data for one configured receipt printer.</summary>
/// <param name="Uid">Stable identifier for the printer.</param>
/// <param name="Name">Human-readable printer name.</param>
/// <param name="Connection">Display text for the configured connection target.</param>
/// <param name="State">Status text saved from the last configuration check or print attempt.</param>
/// <param name="IsCaution">Whether the printer needs attention before it can be used.</param>
/// <param name="Marker">Optional default-printer marker.</param>
/// <param name="CanOpenDrawer">Whether this protocol can request a receipt drawer kick.</param>
/// <param name="IsDefault">Whether this printer is currently chosen for non-kitchen receipts.</param>
/// <param name="Paper">Display text for the configured paper width.</param>
public readonly record struct ConfiguredPrinterViewModel(
    Guid Uid,
    string Name,
    string Connection,
    string State,
    bool IsCaution,
    string Marker,
    bool CanOpenDrawer,
    bool IsDefault = false,
    string Paper = "")
{
    /// <summary>Display text for the connection target, followed by the paper width when one is set.</summary>
    public string Detail => Paper.Length > 0 ? Connection + " · " + Paper : Connection;

    /// <summary>Visual status tone for the saved printer state.</summary>
    public Views.StatusTone Tone => IsCaution ? Views.StatusTone.Warn : Views.StatusTone.Positive;
}

/// <summary>Presentation-ready detected printer candidate.</summary>
public readonly record struct FoundPrinterViewModel(
    string Key,
    string Name,
    string Description,
    Application.Printing.DetectedPrinterRoute Route = default);
