namespace TalroVia.Presentation.Navigation;

/// <summary>
/// A walkthrough's step ends the moment its page is hidden. A departure while an operation is
/// still running does not end the step here; the step is instead not shown again.
/// </summary>
public sealed class StepEndingOnLeave
{
    private bool leftWhileBusy;

    /// <summary>
    /// Once set, the flag is never cleared by this class.
    /// </summary>
    public bool MayBeShownAgain => !leftWhileBusy;

    public void Hidden(bool operationRunning, Action endStep)
    {
        ArgumentNullException.ThrowIfNull(endStep);
        // A busy departure leaves endStep uncalled and blocks the step from showing again.
        if (operationRunning)
        {
            leftWhileBusy = true;
            return;
        }
        endStep();
    }
}
