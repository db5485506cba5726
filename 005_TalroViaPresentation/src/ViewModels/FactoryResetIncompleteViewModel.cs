/*
 * Resolves all the visible text for the screen shown when a factory reset stopped partway, once,
 * in the constructor. It puts the support number into the help text. The retry action is supplied
 * by the caller, and this class only forwards to it. The text properties do not change afterwards,
 * while FlowDirection is read from the localiser each time.
 */
using Avalonia.Media;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The reset clear stopped partway. The customer must be able to reach a person and re-run it.
/// </summary>
public sealed class FactoryResetIncompleteViewModel
{
    private readonly Action retry;

    /// <summary>
    /// Any null argument throws ArgumentNullException before any field or property is set.
    /// </summary>
    public FactoryResetIncompleteViewModel(ILocaliser localiser, string supportNumber, Action retry)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(supportNumber);
        ArgumentNullException.ThrowIfNull(retry);

        this.retry = retry;
        Localiser = localiser;

        Title = localiser.Text(FactoryResetLaunchStringKeys.IncompleteTitle);
        Body = localiser.Text(FactoryResetLaunchStringKeys.IncompleteBody);
        Safe = localiser.Text(FactoryResetLaunchStringKeys.IncompleteSafe);
        // The supportNumber fills the "phone" placeholder, and the key is matched ordinally, so
        // its case must match.
        Help = localiser.Text(FactoryResetLaunchStringKeys.IncompleteHelp,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["phone"] = supportNumber });
        RetryLabel = localiser.Text(FactoryResetLaunchStringKeys.TryAgain);
        // The key captions come from the shared StringKeys set, not from the reset strings.
        RetryKey = localiser.Text(StringKeys.SalesKeyEnter);
        CloseLabel = localiser.Text(FactoryResetLaunchStringKeys.Close);
        CloseKey = localiser.Text(StringKeys.SalesKeyEscape);
    }

    public ILocaliser Localiser { get; }

    /// <summary>
    /// This is worked out on every read, unlike the text properties fixed at construction.
    /// </summary>
    public FlowDirection FlowDirection => Localiser.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public string Title { get; }

    public string Body { get; }

    public string Safe { get; }

    public string Help { get; }

    public string RetryLabel { get; }

    public string RetryKey { get; }

    public string CloseLabel { get; }

    public string CloseKey { get; }

    /// <summary>
    /// Runs the caller's action directly, and no record of attempts is kept here.
    /// </summary>
    public void Retry() => retry();
}
