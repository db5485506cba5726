using System.Globalization;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The one confirmation card whatever it asks.
/// One instance per <see cref="ConfirmationGate.Ask"/>; subjects travel as runtime
/// arguments (the member's own noun is rendered around, never
/// interpolated).</summary>
public sealed class ConfirmationPromptViewModel : LocalisedViewModel
{
    /// <summary>Which of the card's controls the arrows' selection is on.</summary>
    private enum ConfirmChoice { Cancel, Confirm, Print }

    private readonly Func<Task> confirm;
    private readonly Func<Task>? confirmAndPrint;
    private readonly Action cancel;

    /// <summary>The arrows' selection — starts on Confirm for holding a sale and removing a line,
    /// on Cancel otherwise.</summary>
    private ConfirmChoice choice;

    /// <summary>What <see cref="Consequence"/> reads while the member's own figures arrive after
    /// the card opened — never cleared, so a translation the chrome demands rereads it.</summary>
    private string consequenceOverride = string.Empty;

    /// <summary>Builds the card for one action and resolves its texts at once.</summary>
    /// <param name="localiser">The member's layered lookup surface.</param>
    /// <param name="action">The action the card asks about.</param>
    /// <param name="subject">The member's own noun for what the action is about — his product's,
    /// his customer's, the day's.</param>
    /// <param name="confirm">Runs when Confirm is invoked.</param>
    /// <param name="cancel">Closes the card with nothing changed.</param>
    /// <param name="confirmAndPrint">Runs when Confirm-and-print is invoked. Honoured
    /// for <see cref="ConfirmableAction.HoldSale"/> only; on any other action, or left null, the
    /// card offers no third control.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> has no question or
    /// consequence key — the card would either ask nothing or resolve a null key.</exception>
    public ConfirmationPromptViewModel(
        ILocaliser localiser,
        ConfirmableAction action,
        string subject,
        Func<Task> confirm,
        Action cancel,
        Func<Task>? confirmAndPrint = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(cancel);
        Localiser = localiser;
        Action = action;
        Subject = subject;
        this.confirm = confirm;
        this.cancel = cancel;
        // The print callback is kept only for HoldSale. On every other action it is dropped even
        // when supplied, so HasPrintChoice is false and the selection never wraps onto Print.
        this.confirmAndPrint = action == ConfirmableAction.HoldSale ? confirmAndPrint : null;
        // These placeholders satisfy non-nullable initialisation only; Resolve below overwrites
        // every one of them.
        Title = string.Empty;
        Question = string.Empty;
        Consequence = string.Empty;
        ConfirmLabel = string.Empty;
        CancelLabel = string.Empty;
        ArrowHint = string.Empty;
        // The fallback name is read once, here. Resolve never rewrites Name, so a language switch
        // keeps whatever name is showing, including one the member typed.
        Name = action == ConfirmableAction.HoldSale
            ? localiser.Text(SalesEntryStringKeys.HeldFallbackName)
            : string.Empty;
        // Holding a sale and removing a line start on Confirm. Every other action starts on
        // Cancel, so pressing Enter straight away changes nothing.
        choice = action is ConfirmableAction.HoldSale or ConfirmableAction.RemoveLine
            ? ConfirmChoice.Confirm
            : ConfirmChoice.Cancel;
        // Must run after Action and Subject are set, since the question key and its subject
        // argument come from them. This throws ArgumentOutOfRangeException for an action missing
        // from QuestionKey or ConsequenceKey, so the card is never built half-resolved.
        Resolve();
    }

    /// <summary>The lookup surface the card's texts are resolved from.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Which action this confirms — the host reads it for the photograph of the act.</summary>
    public ConfirmableAction Action { get; }

    /// <summary>The member's own noun, as supplied — runtime text, never a resource key.</summary>
    public string Subject { get; }

    /// <summary>Resolved key; refreshed on switch.</summary>
    public string Title { get; private set; }

    /// <summary>The one question — the member's noun rendered around, never interpolated. Resolved
    /// per <see cref="Action"/> from the per-product keys.</summary>
    public string Question { get; private set; }

    /// <summary>What confirming does, stated before the act; the member's own figures supply later
    /// (<see cref="Restate"/>) for a remove-line confirmation.</summary>
    public string Consequence { get; private set; }

    /// <summary>The Confirm control's label.</summary>
    public string ConfirmLabel { get; private set; }

    /// <summary>The Cancel control's label.</summary>
    public string CancelLabel { get; private set; }

    /// <summary>The hint telling how the arrows move the selection.</summary>
    public string ArrowHint { get; private set; } = string.Empty;

    /// <summary>Confirm carries the destructive role for every action except
    /// <see cref="ConfirmableAction.HoldSale"/>, whose Confirm names nothing lost.</summary>
    public bool IsDestructive => Action != ConfirmableAction.HoldSale;

    /// <summary>The name the held sale takes; filled with a fallback on the hold-putting card,
    /// empty on every other.</summary>
    public string Name { get; set; }

    /// <summary>Whether the name field shows at all — only the hold-putting card carries one.</summary>
    public bool ShowNameField => Action == ConfirmableAction.HoldSale;

    /// <summary>The name field's signboard — a per-product word ("Order name"). Refreshed on
    /// <see cref="LocalisedViewModel.Refresh"/>.</summary>
    public string HeldNameFieldLabel { get; private set; } = string.Empty;

    /// <summary>The hold-put card's third word — confirm and print the ticket after it. Refreshed on
    /// <see cref="LocalisedViewModel.Refresh"/> like the other labels.</summary>
    public string PrintLabel { get; private set; } = string.Empty;

    /// <summary>Whether the card offers a second way to confirm at all — the hold-putting card only,
    /// and only when the host supplied that way.</summary>
    public bool HasPrintChoice => confirmAndPrint is not null;

    /// <summary>Whether the arrows' selection is on Confirm — the card's surface reads it for the
    /// highlight; the other two read their own, so exactly one of the three
    /// is highlighted at any moment.</summary>
    public bool IsConfirmHighlighted => choice == ConfirmChoice.Confirm;

    /// <summary>Whether the selection is on Cancel — see <see cref="IsConfirmHighlighted"/>.</summary>
    public bool IsCancelHighlighted => choice == ConfirmChoice.Cancel;

    /// <summary>Whether the selection is on Confirm-and-print — see <see cref="IsConfirmHighlighted"/>.</summary>
    public bool IsPrintHighlighted => choice == ConfirmChoice.Print;

    /// <summary>Moves the arrows' selection one control right (forward) or left (behind),
    /// wrapping, over Cancel, Confirm, and Confirm-and-print where offered. All three
    /// highlights are notified; moving onto the current control notifies nothing.</summary>
    public void MoveSelection(int direction = 1)
    {
        // Relies on the enum order Cancel=0, Confirm=1, Print=2: with no print choice the wrap
        // covers only Cancel and Confirm, so Print is never reached. Reordering the enum changes
        // what the arrows visit.
        int count = HasPrintChoice ? 3 : 2;
        // Only the sign counts: any negative value steps left, and zero or any positive value
        // steps right by one.
        int step = direction < 0 ? -1 : 1;
        // C#'s % keeps the sign of the left operand, so count is added before the second modulo.
        // Example: on Cancel (0) moving left with two controls gives ((0 - 1) % 2 + 2) % 2 = 1,
        // which is Confirm.
        int next = (((int)choice + step) % count + count) % count;
        if (next == (int)choice) { return; }
        choice = (ConfirmChoice)next;
        // All three highlights are raised because the one losing the selection changes as well as
        // the one gaining it.
        Notify(nameof(IsConfirmHighlighted));
        Notify(nameof(IsCancelHighlighted));
        Notify(nameof(IsPrintHighlighted));
    }

    /// <summary>Whichever control the arrows have highlighted, performed exactly as its button and
    /// key do.</summary>
    public Task PerformHighlightedAsync()
    {
        switch (choice)
        {
            case ConfirmChoice.Confirm:
                return ConfirmAsync();
            case ConfirmChoice.Print:
                // Print is only selectable when a print callback exists. ConfirmAndPrintAsync
                // still falls back to confirm, so a direct call never runs a null delegate.
                return ConfirmAndPrintAsync();
            default:
                // Cancel runs synchronously, so an already-completed task is returned to keep the
                // awaitable shape.
                Cancel();
                return Task.CompletedTask;
        }
    }

    /// <summary>Invokes the confirm-and-print contract, or the plain confirm one where none was
    /// supplied.</summary>
    public Task ConfirmAndPrintAsync() => (confirmAndPrint ?? confirm)();

    /// <summary>Invokes the origin's confirm contract.</summary>
    public Task ConfirmAsync() => confirm();

    /// <summary>Invokes the origin's cancel contract.</summary>
    public void Cancel() => cancel();

    /// <summary>Fills in the member's own figures once the origin has them — a
    /// remove-line read's amount is owned by the sale's own read, never derived here,
    /// so "any sum is formed in the domain, not the presentation".</summary>
    /// <param name="consequence">The sentence with the amount rendered around — the caller's, since
    /// the amount's own reading (<c>MoneyDisplay.Format</c>) is theirs to hold.</param>
    public void Restate(string consequence)
    {
        ArgumentNullException.ThrowIfNull(consequence);
        // Stored as well as shown so that Resolve, on a language switch, keeps the caller's
        // sentence instead of the generic one.
        consequenceOverride = consequence;
        Consequence = consequence;
        Notify(nameof(Consequence));
    }

    /// <summary>Pre-selects (overtypable) the name field with "Order {number}" — the sales
    /// workspace's hold button does this after the prompt opens.
    /// A no-op on every other action, whose cards carry no field.</summary>
    /// <param name="nextNumber">The number the hold will take, read when the member asks to hold.</param>
    public void SetHoldNameDefault(int nextNumber)
    {
        // Cards other than HoldSale have no name field, so any number passed in is ignored.
        if (Action != ConfirmableAction.HoldSale) { return; }
        // This replaces Name outright, including any text the member already typed.
        Name = Localiser.Text(ConfirmationStringKeys.HoldSaleNameDefault, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = nextNumber.ToString(CultureInfo.CurrentCulture),
        });
        // Name's setter raises no change, so the field only shows the new default through this
        // explicit notification.
        Notify(nameof(Name));
    }

    /// <inheritdoc />
    /// <remarks>Title, the per-action question and consequence, and the controls' labels rebase
    /// on a switch, keeping any own-figures consequence already supplied.</remarks>
    protected override void Resolve()
    {
        Title = Localiser.Text(ConfirmationStringKeys.Title);
        ConfirmLabel = Localiser.Text(ConfirmationStringKeys.ConfirmLabel);
        CancelLabel = Localiser.Text(ConfirmationStringKeys.CancelLabel);
        PrintLabel = Localiser.Text(ConfirmationStringKeys.HoldSalePrintLabel);
        ArrowHint = Localiser.Text(ConfirmationStringKeys.ArrowHint);
        HeldNameFieldLabel = Localiser.Text(SalesEntryStringKeys.HeldNameFieldLabel);
        // The subject is passed as a named argument rather than concatenated, so each translation
        // places the member's noun wherever its own grammar needs it.
        Question = Localiser.Text(QuestionKey(Action), new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["subject"] = Subject,
        });
        // An empty override means none was supplied, so Restate("") falls back to the resource
        // sentence. Any non-empty override survives every later Refresh.
        Consequence = consequenceOverride.Length > 0
            ? consequenceOverride
            : Localiser.Text(ConsequenceKey(Action));
    }

    /// <summary>The question's resource for an action — one per product.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> has no question
    /// here.</exception>
    private static ResourceKey QuestionKey(ConfirmableAction action) => action switch
    {
        ConfirmableAction.ArchiveProduct => ConfirmationStringKeys.ArchiveProductQuestion,
        ConfirmableAction.ArchiveCategory => ConfirmationStringKeys.ArchiveCategoryQuestion,
        ConfirmableAction.ArchiveBrand => ConfirmationStringKeys.ArchiveBrandQuestion,
        ConfirmableAction.ArchiveLocation => ConfirmationStringKeys.ArchiveLocationQuestion,
        ConfirmableAction.ArchiveCustomer => ConfirmationStringKeys.ArchiveCustomerQuestion,
        ConfirmableAction.ClearSale => ConfirmationStringKeys.ClearSaleQuestion,
        ConfirmableAction.CloseRegister => ConfirmationStringKeys.CloseRegisterQuestion,
        ConfirmableAction.ResetReplenishmentLevels => ConfirmationStringKeys.ResetLevelsQuestion,
        ConfirmableAction.ArchivePaymentMethod => ConfirmationStringKeys.ArchivePaymentMethodQuestion,
        ConfirmableAction.HoldSale => ConfirmationStringKeys.HoldSaleQuestion,
        ConfirmableAction.ClearAllHeldOrders => ConfirmationStringKeys.ClearAllHeldOrdersQuestion,
        ConfirmableAction.CloseWithCartInProgress => ConfirmationStringKeys.CloseWithCartQuestion,
        ConfirmableAction.RemoveLine => ConfirmationStringKeys.RemoveLineQuestion,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action,
            "That action has no question, so the card cannot name what it is about to do (X-CFM-01). Add the sentence with the member."),
    };

    /// <summary>The consequence's resource for an action — one per product.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> is missing here —
    /// see <see cref="QuestionKey"/>.</exception>
    private static ResourceKey ConsequenceKey(ConfirmableAction action) => action switch
    {
        ConfirmableAction.ArchiveProduct => ConfirmationStringKeys.ArchiveProductConsequence,
        ConfirmableAction.ArchiveCategory => ConfirmationStringKeys.ArchiveCategoryConsequence,
        ConfirmableAction.ArchiveBrand => ConfirmationStringKeys.ArchiveBrandConsequence,
        ConfirmableAction.ArchiveLocation => ConfirmationStringKeys.ArchiveLocationConsequence,
        ConfirmableAction.ArchiveCustomer => ConfirmationStringKeys.ArchiveCustomerConsequence,
        ConfirmableAction.ClearSale => ConfirmationStringKeys.ClearSaleConsequence,
        ConfirmableAction.CloseRegister => ConfirmationStringKeys.CloseRegisterConsequence,
        ConfirmableAction.ResetReplenishmentLevels => ConfirmationStringKeys.ResetLevelsConsequence,
        ConfirmableAction.ArchivePaymentMethod => ConfirmationStringKeys.ArchivePaymentMethodConsequence,
        ConfirmableAction.HoldSale => ConfirmationStringKeys.HoldSaleConsequence,
        ConfirmableAction.ClearAllHeldOrders => ConfirmationStringKeys.ClearAllHeldOrdersConsequence,
        ConfirmableAction.CloseWithCartInProgress => ConfirmationStringKeys.CloseWithCartConsequence,
        ConfirmableAction.RemoveLine => ConfirmationStringKeys.RemoveLineConsequence,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action,
            "That action has no consequence sentence, so the card would ask a question without saying what happens (X-ERR-06)."),
    };
}
