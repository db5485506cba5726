namespace TalroVia.Presentation.Views;

/// <summary>
/// A control that makes its own use of Enter, and that log has to leave alone.
/// </summary>
/// <remarks>
/// Answered after the keys are seen running, so a control that handles Enter replaces what it handled and says so
/// once -- and every row that then opens the same place reads the answer alike. Written as a snapshot parallel to
/// <see cref="IPopoverOwner"/> and <see cref="IListSelection"/> rather than an inheritable base, because three
/// separate dialogs arrived without a shared ancestor and reaching one across is churn here.
/// </remarks>
public interface IClaimsEnterKey
{
    /// <summary>
    /// True when the control handles Enter itself, so the surrounding handler leaves the key alone.
    /// </summary>
    bool ClaimsEnter { get; }
}
