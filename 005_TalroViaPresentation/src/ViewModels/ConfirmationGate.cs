using TalroVia.Presentation.Localisation;
using System.ComponentModel;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Opens and closes the one confirmation card over the work — at most one is ever open,
/// and it asks before any sale, line, cash
/// movement, product, or setting is touched.</summary>
public sealed class ConfirmationGate : INotifyPropertyChanged
{
    /// <summary>PropertyChanged's event args, shared: every raise below names one of two properties
    /// and the same member sees both.</summary>
    private static readonly PropertyChangedEventArgs PromptMoved = new(nameof(Prompt));
    private static readonly PropertyChangedEventArgs OpenMoved = new(nameof(IsOpen));

    private readonly Func<ILocaliser> localiser;

    /// <summary>Takes the source of the current localiser; it is read afresh each time a card
    /// opens.</summary>
    public ConfirmationGate(Func<ILocaliser> localiser)
    {
        // The factory, not a localiser, is stored; calling it on each Ask picks up a language
        // switched since the gate was made.
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The open confirmation card, or <see langword="null"/> when none is open
    /// (at most one card open at a time).</summary>
    public ConfirmationPromptViewModel? Prompt { get; private set; }

    /// <summary>Whether the card occupies the window (at most one
    /// card open at a time).</summary>
    public bool IsOpen => Prompt is not null;

    /// <summary>Puts the card over the window; whatever the window was showing stays where it is
    /// (Cancel closes it with nothing changed).</summary>
    /// <param name="action">The action the card asks about.</param>
    /// <param name="subject">The member's own noun for what the action is about — his product's, his
    /// customer's, the day's.</param>
    /// <param name="perform">What confirming Confirm does.</param>
    /// <param name="performAndPrint">Confirming Confirm-and-print does instead. Honoured for
    /// <see cref="ConfirmableAction.HoldSale"/> only; an action that offers no second way leaves
    /// this card's third control absent.</param>
    public void Ask(ConfirmableAction action, string subject, Func<Task> perform,
        Func<Task>? performAndPrint = null)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(perform);
        // A second Ask replaces any open card without calling its cancel. Close is handed in as
        // the card's cancel, so Cancel on the card clears this gate.
        Prompt = new ConfirmationPromptViewModel(localiser(), action, subject, perform, Close,
            performAndPrint);
        Raise();
    }

    /// <summary>Closes the card without doing anything (Esc/Cancel).
    /// Asking again afterwards is a new confirmation and asks again, since there is
    /// none remembered.</summary>
    public void Close()
    {
        // With no card open, closing changes nothing, so no events are raised.
        if (Prompt is null) { return; }
        Prompt = null;
        Raise();
    }

    /// <summary>Retranslates the open card; <see cref="Ask"/>'s argument is the member's own noun
    /// and is not retranslated.</summary>
    public void Refresh() => Prompt?.Refresh();

    /// <summary>Two property raises — the host re-reads both the card and the scrim on every one.</summary>
    private void Raise()
    {
        // Prompt is raised first, so a listener reacting to IsOpen already finds the new card, or
        // null, in place.
        PropertyChanged?.Invoke(this, PromptMoved);
        PropertyChanged?.Invoke(this, OpenMoved);
    }
}
