using TalroVia.Core.Editions;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Stuurt een samengestelde afdrukrun ín volgorde: eerst wat het gekozen blad vult,
/// dan de drukken op gewone rol. Veroorzaakt één uitvoering aan de poort.
/// </summary>
[EditionFeature(Feature.LabelsOnPaper)]
public sealed class LabelRunSender
{
    private readonly PrintLabelsOperation print;
    private readonly ILabelSheetCursorStore cursors;

    /// <summary>Stelt de afzender samen.</summary>
    public LabelRunSender(PrintLabelsOperation print, ILabelSheetCursorStore cursors)
    {
        ArgumentNullException.ThrowIfNull(print);
        ArgumentNullException.ThrowIfNull(cursors);
        this.print = print;
        this.cursors = cursors;
    }

    /// <summary>De doorlopend bijgehouden startplaats op dit blad.</summary>
    public int StartLabelFor(string packCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packCode);
        return cursors.NextLabel(packCode);
    }

    /// <summary>Onthoudt deze startplaats voor dit blad. Te gebruiken wat de gebruiker
    /// op het scherm ziet ná het zelf corrigeren van het getal.</summary>
    public void RememberStartLabel(string packCode, int startLabel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packCode);
        cursors.Remember(packCode, startLabel);
    }

    /// <summary>Stuurt de run. Geeft <c>null</c> als de poort de druk weigert.</summary>
    public async Task<LabelRunSent?> SendAsync(UserActor actor, LabelRunComposition run, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(run);
        // With no document or no labels the gate is never asked; this returns a result, not null,
        // so callers can tell "nothing to print" apart from a refusal.
        if (run.Document is null || run.Labels <= 0)
        {
            return new LabelRunSent(LabelRunVerdict.RefusedNothingToPrint, 0, string.Empty, null);
        }

        var guarded = await print.InvokeAsync(actor, new LabelRun(run.Document, run.Labels), cancellationToken).ConfigureAwait(true);
        // Any verdict other than Allowed, including partial ones, is reported as null and no
        // cursor is stored.
        if (guarded.Verdict is not GuardVerdict.Executed)
        {
            return null;
        }

        var outcome = guarded.Result;
        int? nextStartLabel = null;
        // The cursor only moves after a sent run and only when a pack code is known; a failed or
        // empty-code run leaves the stored start untouched.
        if (outcome.Verdict is LabelRunVerdict.Queued && run.PackCode.Length > 0)
        {
            // Doorlopend: precies aangesloten óp het deel op het blad dat ná dit van
            // gebruik is geraakt — de startplaats van de eerstvolgende run op dit blad.
            nextStartLabel = Math.Clamp(run.Pages.NextStartLabel, 1, 1000);
            cursors.Remember(run.PackCode, nextStartLabel.Value);
        }

        return new LabelRunSent(outcome.Verdict, outcome.Labels, outcome.TargetName, nextStartLabel, outcome.FileName);
    }

    /// <summary>Stuurt één opgebouwd document dat niet via het etikettenpaar gaat —
    /// nu: de stroken. Geeft <c>null</c> als de poort de druk weigert.</summary>
    public async Task<LabelRunSent?> SendTestSheetAsync(UserActor actor, TalroVia.Application.Printing.ReceiptDocument testSheet, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(testSheet);
        // A test sheet counts as one label and never touches the sheet cursor, so it does not
        // shift where the next run starts.
        var guarded = await print.InvokeAsync(actor, new LabelRun(testSheet, 1), cancellationToken).ConfigureAwait(true);
        return guarded.Verdict is not GuardVerdict.Executed
            ? null
            : new LabelRunSent(guarded.Result.Verdict, guarded.Result.Labels, guarded.Result.TargetName, null, guarded.Result.FileName);
    }
}
