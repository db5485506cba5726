using TalroVia.Application.Customers;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Screens live above the platform boundaries, so none of this reaches for a runtime or a file chooser.
/// </remarks>
[EditionFeature(Feature.CustomerStatements)]
public interface IStatementOutput
{
    /// <summary>
    /// Returns the statement as PDF bytes and leaves where they go to the caller, since screens
    /// reach no file chooser.
    /// </summary>
    byte[] Pdf(StatementDocument document);
    /// <summary>
    /// Shares the statement to the given phone number with the message. The token lets the screen
    /// drop a send it no longer waits on.
    /// </summary>
    Task<StatementShareResult> ShareAsync(StatementDocument document, string phone, string message, CancellationToken cancellationToken);
}
