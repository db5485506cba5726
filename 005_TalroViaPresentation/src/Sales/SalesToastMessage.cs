using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// One failure the sales surface owes its user.
/// </summary>
/// <param name="Kind">Which channel the failure travels on.</param>
/// <param name="Text">Localised text, passed through to the status line as-is.</param>
/// <param name="Severity">The status line's colour direction for the message.</param>
/// <param name="Sticky">
/// <see langword="true"/> holds the message until the workflow succeeds or the
/// payment sheet closes, which is what a "try again" wants: the message explains
/// the retry, so it must still be there when the automatic retry ends. A
/// transient failure sets this and a later attempt clears it.
/// </param>
public readonly record struct SalesToastMessage(
    SalesToastKind Kind,
    string Text,
    StatusAlertSeverity Severity,
    bool Sticky);
