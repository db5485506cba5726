namespace TalroVia.Application.Sales;

/// <summary>Tells the cashier a scanner-fed entry was not applied — the screen raises its visible attention cue.</summary>
public interface IScanFeedback
{
    /// <summary>
    /// Called only when an entry was not applied, so the screen can raise its cue.
    /// </summary>
    void Report(ProductEntryOutcome outcome);
}
