/*
 * Builds the localised text for the final onboarding page: a heading, an optional trial-end line,
 * a three-line defaults summary and a list of next steps. It reads them from the facts snapshot
 * that the FinishingSession returns. The constructor blanks every string, wires a
 * SetupChecklistViewModel to the current facts field, and then calls Resolve to fill everything
 * in. Answering a checklist row goes through RecordAnswer, which reloads the facts, and
 * AnswerChecklistRow then calls Refresh. Open and start actions pass on the administrator uid from
 * session.Finished, which is null when nothing has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Presentation.Localisation;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Setup;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Access.Finishing;

/// <summary>Ready: the door, with the defaults in one sentence and the one next thing after it.</summary>
public sealed class ReadyPageViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly FinishingSession session;
    private readonly bool licensed;
    private readonly bool hasBackup;
    /// <summary>
    /// Replaced whenever an answer is recorded; the checklist's row source reads this field on each
    /// call, so it always sees the latest snapshot.
    /// </summary>
    private ReadyFacts facts;
    /// <summary>
    /// Starts at the enum's default value; while no step carries this row, SelectedStep falls back
    /// to the first step.
    /// </summary>
    private SetupChecklistRow selectedRow;

    public ReadyPageViewModel(ILocaliser localiser, IValueFormatter formatter, FinishingSession session, bool licensed, bool hasBackup)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(session);
        this.localiser = localiser;
        this.formatter = formatter;
        this.session = session;
        this.licensed = licensed;
        this.hasBackup = hasBackup;
        this.facts = session.ReadyFacts();
        // Sets each string to non-null before Resolve runs, so ShowsTrial can read
        // TrialLine.Length without a null check.
        Heading = TrialLine = SetForHeading = SetForFoot = NoBackupLine = StartSellingLabel
            = NextHeading = NextSub = NextChooseWord = NextOpenWord
            = KeyUp = KeyDown = KeyEnter = string.Empty;
        SetFor = [];
        NextSteps = [];
        // The row source reads this.facts when it is called, not at construction, and turns a null
        // checklist into an empty one; RecordAnswer is the answer callback.
        Setup = new SetupChecklistViewModel(localiser, () => this.facts.Checklist ?? [],
            row => session.OpenChecklistRow(row, session.Finished?.AdministratorUid),
            RecordAnswer);
        // Resolve must come after Setup is assigned, because it ends by calling Setup.Refresh.
        Resolve();
    }

    public string Heading { get; private set; }
    public string TrialLine { get; private set; }
    public bool ShowsTrial => TrialLine.Length > 0;
    public string SetForHeading { get; private set; }
    public IReadOnlyList<ReadyDefault> SetFor { get; private set; }
    public string SetForFoot { get; private set; }
    public string NoBackupLine { get; private set; }
    public bool ShowsNoBackup => !hasBackup;
    public string StartSellingLabel { get; private set; }

    public string NextHeading { get; private set; }
    public string NextSub { get; private set; }
    public IReadOnlyList<ReadyNextStep> NextSteps { get; private set; }
    public bool ShowsNext => NextSteps.Count > 0;

    /// <summary>
    /// The step the admin has on; the first step until another one is chosen.
    /// </summary>
    public ReadyNextStep? SelectedStep
    {
        // Matches on the stored row rather than a step object, because Resolve rebuilds NextSteps
        // with new records. For example, with steps Printer and Staff and Staff selected,
        // answering Staff leaves only Printer, and Printer becomes the selection. The getter
        // returns null only when there are no steps.
        get => NextSteps.FirstOrDefault(step => step.Row == selectedRow) ?? (NextSteps.Count == 0 ? null : NextSteps[0]);
        set
        {
            // A null from the view is ignored so the selection is kept, and choosing the same row
            // again raises no notification.
            if (value is null || value.Row == selectedRow) return;
            selectedRow = value.Row;
            Notify(nameof(SelectedStep));
        }
    }

    public string NextChooseWord { get; private set; }
    public string NextOpenWord { get; private set; }
    public string KeyUp { get; private set; }
    public string KeyDown { get; private set; }
    public string KeyEnter { get; private set; }

    /// <summary>The same checklist, ticked in place; reused rather than rebuilt.</summary>
    public SetupChecklistViewModel Setup { get; }

    public IReadOnlyList<SetupChecklistLine> Checklist => Setup.Rows;
    public bool ShowsChecklist => Setup.ShowsRows;

    public void StartSelling() => session.StartSelling(session.Finished?.AdministratorUid);

    public void AddProductsFirst() => session.AddProductsFirst(session.Finished?.AdministratorUid);

    public void OpenSelected()
    {
        ReadyNextStep? step = SelectedStep;
        if (step is null) return;
        // Products is routed to the session's AddProductsFirst, not to the checklist's Open
        // callback.
        if (step.Row == SetupChecklistRow.Products) { AddProductsFirst(); return; }
        OpenChecklistRow(step.Row);
    }

    public void OpenChecklistRow(SetupChecklistRow row) => Setup.Open(row);

    /// <summary>Reports the row in place, without taking the admin anywhere.</summary>
    public void AnswerChecklistRow(SetupChecklistRow row)
    {
        // Refreshes only when the answer was accepted; otherwise the page text stays as it was.
        if (Setup.Answer(row)) Refresh();
    }

    private bool RecordAnswer(SetupChecklistRow row)
    {
        // A rejected answer leaves the previous facts snapshot in place.
        if (!session.RecordChecklistAnswer(row)) return false;
        facts = session.ReadyFacts();
        return true;
    }

    protected override void Resolve()
    {
        Heading = localiser.Text(AccessFinishingStringKeys.ReadyHeading);
        // Shows the trial line only when licensed, the standing is Trial and an end time is
        // present; in any other case it is empty and ShowsTrial is false.
        string trialEnds = licensed && session.Finished?.Standing is { Standing: CloudStanding.Trial,
            TrialEndsAtUtc: { } endsAt }
            ? localiser.Text(AccessFinishingStringKeys.ReadyTrial,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["when"] = AccessFlowText.DateAtTime(localiser, formatter, endsAt),
                })
            : string.Empty;
        TrialLine = trialEnds;
        SetForHeading = localiser.Text(AccessFinishingStringKeys.ReadySetFor);
        // The tax line is fixed text. The receipts line embeds the first invoice number through
        // DocumentNumberText.Isolate. The payment line uses the plural form when
        // OtherPaymentMethods is above zero (for example, 2 selects the plural form for 2) and the
        // cash-only text at zero.
        SetFor = new[]
        {
            new ReadyDefault(localiser.Text(AccessFinishingStringKeys.ReadySetTax),
                localiser.Text(AccessFinishingStringKeys.ReadySetTaxNone)),
            new ReadyDefault(localiser.Text(AccessFinishingStringKeys.ReadySetReceipts),
                localiser.Text(AccessFinishingStringKeys.ReadySetReceiptsValue,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["number"] = DocumentNumberText.Isolate(facts.FirstInvoiceNumber),
                    })),
            new ReadyDefault(localiser.Text(AccessFinishingStringKeys.ReadySetPayment),
                facts.OtherPaymentMethods > 0
                    ? localiser.Plural(AccessFinishingStringKeys.ReadySetPaymentValue, facts.OtherPaymentMethods,
                        new Dictionary<string, string>(StringComparer.Ordinal))
                    : localiser.Text(AccessFinishingStringKeys.ReadySetPaymentCash)),
        };
        SetForFoot = localiser.Text(AccessFinishingStringKeys.ReadySetFoot);
        NoBackupLine = localiser.Text(AccessFinishingStringKeys.ReadyNoBackup);
        StartSellingLabel = localiser.Text(AccessFinishingStringKeys.StartSelling);

        NextHeading = localiser.Text(AccessFinishingStringKeys.ReadyNextHeading);
        NextSub = localiser.Text(AccessFinishingStringKeys.ReadyNextSub);
        NextChooseWord = localiser.Text(AccessFinishingStringKeys.ReadyNextChoose);
        NextOpenWord = localiser.Text(AccessFinishingStringKeys.ReadyNextOpen);
        KeyUp = localiser.Text(AccessFinishingStringKeys.ReadyKeyUp);
        KeyDown = localiser.Text(AccessFinishingStringKeys.ReadyKeyDown);
        // The Enter key label is taken from the sign-in string set, not the finishing one.
        KeyEnter = localiser.Text(SignInStringKeys.KeyEnter);
        var steps = new List<ReadyNextStep>();
        // Keeps checklist order and takes only rows not yet done; a null checklist gives no steps,
        // so ShowsNext is false.
        if (facts.Checklist is { } checklist)
            steps.AddRange(checklist.Where(item => !item.Done).Select(item => StepOf(item.Row)));
        NextSteps = steps;
        // Runs last so the checklist lines are rebuilt from the same facts as the strings above.
        Setup.Refresh();
    }

    /// <summary>
    /// Maps a row to its icon, title and one-line text; the Products title has its own key, while
    /// the other rows reuse their checklist titles. Any other row throws, and that throw would
    /// escape from Resolve.
    /// </summary>
    private ReadyNextStep StepOf(SetupChecklistRow row) => row switch
    {
        SetupChecklistRow.Products => new ReadyNextStep(row, Symbol.Apps,
            localiser.Text(AccessFinishingStringKeys.ReadyNextProducts),
            localiser.Text(AccessFinishingStringKeys.ReadyNextProductsLine)),
        SetupChecklistRow.Printer => new ReadyNextStep(row, Symbol.Print,
            localiser.Text(AccessFinishingStringKeys.ReadyChecklistPrinter),
            localiser.Text(AccessFinishingStringKeys.ReadyNextPrinterLine)),
        SetupChecklistRow.PaymentMethods => new ReadyNextStep(row, Symbol.ReceiptMoney,
            localiser.Text(AccessFinishingStringKeys.ReadyChecklistPaymentMethods),
            localiser.Text(AccessFinishingStringKeys.ReadyNextPaymentLine)),
        SetupChecklistRow.Staff => new ReadyNextStep(row, Symbol.Person,
            localiser.Text(AccessFinishingStringKeys.ReadyChecklistStaff),
            localiser.Text(AccessFinishingStringKeys.ReadyNextStaffLine)),
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "A next step with no words."),
    };
}

/// <summary>One line of the defaults sentence, already written.</summary>
public sealed record ReadyDefault(string Label, string Value);

/// <summary>One step after Ready; <see cref="Row"/> is what [Open] does.</summary>
public sealed record ReadyNextStep(SetupChecklistRow Row, Symbol Glyph, string Title, string Line);
