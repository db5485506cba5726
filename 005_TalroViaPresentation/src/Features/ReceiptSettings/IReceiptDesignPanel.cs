using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>
/// The working model of a second paper (such as the kitchen ticket) that the receipt design page
/// hosts: the page counts its edits with its own, saves and discards it with the page, and sends its
/// test print.
/// </summary>
[EditionFeature(Feature.ReceiptDesign)]
public interface IReceiptDesignPanel
{
    /// <summary>Raised when the panel's edits change.</summary>
    event EventHandler? EditsChanged;

    /// <summary>How many settings the panel holds changed from the saved ones.</summary>
    int EditCount { get; }

    /// <summary>Saves the panel's edits.</summary>
    Task<SettingsSaveResult> SaveAsync(CancellationToken cancellationToken = default);

    /// <summary>Drops the panel's edits, going back to the saved settings.</summary>
    void Discard();

    /// <summary>Prints the panel's paper on its printer as a test.</summary>
    Task TestPrintAsync(CancellationToken cancellationToken = default);
}
