using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TalroVia.Application.Procurement;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Purchases;

public sealed record ReceiptScanModeItem(ReceiptScanMode Mode, string Name, string Hint)
{
    /// <summary>
    /// Controls that show the item as text show its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One order the dialog can offer: its uid and how it reads.</summary>
public sealed record ReceiptOrderChoice(Guid? OrderUid, string Label);

/// <summary>One booked receipt the dialog reports back.</summary>
public sealed record SavedReceipt(
    Guid ReceiptUid,
    string Number,
    string Added,
    bool EnterBill,
    string CostNotice);

/// <summary>One tile as the summary grid shows it.</summary>
/// <param name="Affix">A prefix or suffix word, like a currency, already localised.</param>
public sealed record SummaryTileItem(
    string Key,
    string Label,
    string Text,
    string Description,
    StatTone Tone = StatTone.Neutral,
    string? Affix = null,
    bool AffixBefore = true,
    bool IsInteractive = false);

/// <summary>A tile the staff chose, carrying which one it was.</summary>
public sealed class SummaryTileInvokedEventArgs : RoutedEventArgs
{
    public SummaryTileInvokedEventArgs(RoutedEvent routedEvent, string key) : base(routedEvent)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>
/// Renders a grid of stat tiles from a declared list, so each summary screen states what to show
/// without building the tiles by hand.
/// </summary>
public sealed class SummaryTiles : TemplatedControl
{
    public static readonly StyledProperty<System.Collections.Generic.IEnumerable<SummaryTileItem>?> TilesProperty =
        AvaloniaProperty.Register<SummaryTiles, System.Collections.Generic.IEnumerable<SummaryTileItem>?>(
            nameof(Tiles));

    /// <summary>Raised when staff chose a tile, carrying its key.</summary>
    public static readonly RoutedEvent<SummaryTileInvokedEventArgs> TileInvokedEvent =
        RoutedEvent.Register<SummaryTiles, SummaryTileInvokedEventArgs>(
            nameof(TileInvoked), RoutingStrategies.Bubble);

    public event System.EventHandler<SummaryTileInvokedEventArgs>? TileInvoked
    {
        add => AddHandler(TileInvokedEvent, value);
        remove => RemoveHandler(TileInvokedEvent, value);
    }

    public System.Collections.Generic.IEnumerable<SummaryTileItem>? Tiles
    {
        get => GetValue(TilesProperty);
        set => SetValue(TilesProperty, value);
    }

    public SummaryTiles()
    {
        // The grid catches the tile's own press and raises one event of its own.
        AddHandler(Button.ClickEvent, OnStatTileInvoked);
    }

    private void OnStatTileInvoked(object? sender, RoutedEventArgs e)
    {
        // Only tiles bound to a SummaryTileItem count; other presses keep bubbling untouched.
        if (e.Source is not StatTile tile || tile.DataContext is not SummaryTileItem item)
        {
            return;
        }

        // Marking the tile's own event handled means parents see only TileInvoked, not both
        // events.
        e.Handled = true;
        RaiseEvent(new SummaryTileInvokedEventArgs(TileInvokedEvent, item.Key));
    }
}

/// <summary>
/// A short note on one order line: whether the supplier lists the item and, when cost is shown,
/// the agreed cost for the line's pack. Empty without facts or without the supplier feature.
/// </summary>
internal static class SupplierLineNote
{
    internal static string For(
        ILocaliser localiser, IValueFormatter formatter, PurchaseLineFacts? facts, bool showsCost, long rootFactor)
    {
        // Without facts or without the supplier feature the note is empty rather than partial.
        if (facts is null || !TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.Suppliers))
        {
            return string.Empty;
        }

        var parts = new System.Collections.Generic.List<string>();
        if (!facts.IsLinked)
        {
            parts.Add(localiser.Text(PurchaseCostStringKeys.PoNotListed));
        }

        // The agreed cost is scaled by rootFactor to the line's pack, and only shown when the
        // screen shows cost.
        if (showsCost && facts.Agreed is { } agreed)
        {
            parts.Add(localiser.Text(
                PurchaseCostStringKeys.PoAgreed,
                new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = formatter.AmountPlain(agreed.CostFor(rootFactor)),
                }));
        }

        // With neither part added this joins to an empty string; with both, the not-listed text
        // comes first.
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Holds a confirmation back until a reason is chosen, for acts a person can take by mistake.
/// At most three reasons and no field to type. A failed confirmation stays open with a plain
/// sentence.
/// </summary>
public sealed class VoidReasonDialogViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly System.Func<ReasonChoice, System.Threading.Tasks.Task> confirm;
    private readonly System.Action cancel;
    private readonly string needsReason;
    private readonly string failedSentence;
    private readonly SetupPartCommand confirmCommand;
    private readonly SetupPartCommand cancelCommand;
    private ReasonChoice? selected;
    private bool isBusy;
    private bool hasFailed;

    public VoidReasonDialogViewModel(
        string title,
        string consequence,
        string confirmLabel,
        string cancelLabel,
        string reasonLabel,
        string needsReason,
        string failedSentence,
        System.Collections.Generic.IReadOnlyList<ReasonChoice> reasons,
        System.Func<ReasonChoice, System.Threading.Tasks.Task> confirm,
        System.Action cancel)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(consequence);
        ArgumentNullException.ThrowIfNull(confirmLabel);
        ArgumentNullException.ThrowIfNull(cancelLabel);
        ArgumentNullException.ThrowIfNull(reasonLabel);
        ArgumentNullException.ThrowIfNull(needsReason);
        ArgumentNullException.ThrowIfNull(failedSentence);
        ArgumentNullException.ThrowIfNull(reasons);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(cancel);

        // Zero reasons passes this check but leaves confirm never enabled.
        if (reasons.Count > 3)
        {
            throw new System.ArgumentException(
                "A person under the stress of a mistake picks from three reasons, not more.",
                nameof(reasons));
        }

        this.needsReason = needsReason;
        this.failedSentence = failedSentence;
        this.confirm = confirm;
        this.cancel = cancel;

        Title = title;
        Consequence = consequence;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        ReasonLabel = reasonLabel;
        Reasons = reasons;

        // The command discards the task, so ConfirmAsync must catch its own failures; none may
        // escape to the caller.
        confirmCommand = new SetupPartCommand(() => _ = ConfirmAsync(), () => CanConfirm);
        cancelCommand = new SetupPartCommand(Cancel);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Title { get; }
    public string Consequence { get; }
    public string ConfirmLabel { get; }
    public string CancelLabel { get; }
    public string ReasonLabel { get; }
    public System.Collections.Generic.IReadOnlyList<ReasonChoice> Reasons { get; }

    public ReasonChoice? SelectedReason
    {
        get => selected;
        set
        {
            // Both checks skip notifying when the same choice or an equal one is set again.
            if (ReferenceEquals(selected, value) || Equals(selected, value))
            {
                return;
            }

            selected = value;
            // Picking another reason clears an earlier failure, so the sentence goes back to the
            // needs-reason text or to nothing.
            hasFailed = false;
            Changed(nameof(SelectedReason));
        }
    }

    public bool CanConfirm => !isBusy && selected is not null;

    /// <summary>
    /// Order matters: while busy nothing is shown, then a failure wins over a missing reason.
    /// </summary>
    public string DisabledReason
    {
        get
        {
            if (isBusy)
            {
                return string.Empty;
            }

            if (hasFailed)
            {
                return failedSentence;
            }

            return selected is null ? needsReason : string.Empty;
        }
    }

    public System.Windows.Input.ICommand ConfirmCommand => confirmCommand;
    public System.Windows.Input.ICommand CancelCommand => cancelCommand;

    /// <summary>
    /// Runs the confirmation with the chosen reason. A failure is reported and leaves the dialog
    /// open with a plain sentence.
    /// </summary>
    public async System.Threading.Tasks.Task ConfirmAsync()
    {
        // The pattern captures the reason once, so a selection changed while the confirmation runs
        // does not change what is passed to confirm.
        if (!CanConfirm || selected is not { } chosen)
        {
            return;
        }

        hasFailed = false;
        // Busy disables confirm and blanks DisabledReason, which blocks a second press and Cancel
        // until the task ends.
        isBusy = true;
        Changed(nameof(CanConfirm));

        try
        {
            await confirm(chosen).ConfigureAwait(true);
        }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
        {
            Faults.Report(exception, "VoidReasonDialog.Confirm: " + Title);
            hasFailed = true;
        }
        finally
        {
            // Runs on success and failure alike, so the dialog never stays stuck busy; the raise
            // also refreshes DisabledReason, which is how a failure sentence appears.
            isBusy = false;
            Changed(nameof(CanConfirm));
        }
    }

    public void Cancel()
    {
        // Cancel is ignored while a confirmation runs, so the dialog cannot close under a pending
        // task.
        if (isBusy)
        {
            return;
        }

        cancel();
    }

    private void Changed(string property)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

        if (property is nameof(SelectedReason) or nameof(CanConfirm))
        {
            // CanConfirm is raised again here even when it was the property just raised, so a
            // CanConfirm change notifies it twice; DisabledReason depends on the same state and is
            // refreshed with it, and Raise makes the confirm button re-query CanConfirm.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanConfirm)));
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(DisabledReason)));
            confirmCommand.Raise();
        }
    }
}
