using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The outcome of one attempt to create a record inline: created, or refused with the reason the cashier can read.</summary>
public readonly record struct InlineCreateOutcome(bool Created, string Message);

/// <summary>One control that creates its own records without leaving the field it is in.</summary>
public sealed class InlineCreateField : INotifyPropertyChanged
{
    private readonly Func<string, CancellationToken, Task<InlineCreateOutcome>> create;
    private string name = string.Empty;
    private string message = string.Empty;

    /// <summary>Builds the field around the one act of creating a record.</summary>
    public InlineCreateField(Func<string, CancellationToken, Task<InlineCreateOutcome>> create)
    {
        ArgumentNullException.ThrowIfNull(create);
        this.create = create;
    }

    /// <summary>
    /// Cached event args: one instance per property is reused on every raise instead of a new one
    /// each time.
    /// </summary>
    private static readonly PropertyChangedEventArgs OpenMoved = new(nameof(IsOpen));
    private static readonly PropertyChangedEventArgs NameMoved = new(nameof(Name));
    private static readonly PropertyChangedEventArgs SaveMoved = new(nameof(CanSave));
    private static readonly PropertyChangedEventArgs MessageMoved = new(nameof(Message));
    private static readonly PropertyChangedEventArgs HasMessageMoved = new(nameof(HasMessage));

    /// <summary>Raised when the form opens, closes, or its contents change.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the form is shown instead of the picker.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>What the cashier is naming.</summary>
    public string Name
    {
        get => name;
        set
        {
            // A null name is held as empty, so CanSave and Trim never meet null.
            var next = value ?? string.Empty;
            if (string.Equals(name, next, StringComparison.Ordinal))
                return;
            name = next;
            PropertyChanged?.Invoke(this, NameMoved);
            // CanSave is derived from the name, so it is announced with it.
            PropertyChanged?.Invoke(this, SaveMoved);
        }
    }

    /// <summary>Whether there is a name worth saving.</summary>
    public bool CanSave => name.Trim().Length > 0;

    /// <summary>The reason a save was refused; empty when there is nothing to say.</summary>
    public string Message => message;

    /// <summary>Whether the form has anything to say.</summary>
    public bool HasMessage => message.Length > 0;

    /// <summary>Opens the form, seeded with <paramref name="seed"/> so what was typed is not retyped.</summary>
    public void Begin(string? seed = null)
    {
        // The seed is trimmed, but a later typed name is stored as typed and trimmed only when it
        // is read.
        Name = seed?.Trim() ?? string.Empty;
        Say(string.Empty);
        SetOpen(true);
    }

    /// <summary>Closes the form and forgets everything in it.</summary>
    public void Cancel()
    {
        Name = string.Empty;
        Say(string.Empty);
        SetOpen(false);
    }

    /// <summary>Creates the record; <see langword="true"/> when it was created and the form closed.</summary>
    public async Task<bool> SaveAsync(CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only name is refused before the create call is made.
        if (!CanSave)
            return false;

        // Awaited with ConfigureAwait(true) so the property changes that follow are raised back on
        // the calling context.
        var outcome = await create(name.Trim(), cancellationToken).ConfigureAwait(true);
        if (!outcome.Created)
        {
            // A refusal keeps the form open with the name intact so the cashier can correct it; a
            // null message is shown as nothing.
            Say(outcome.Message ?? string.Empty);
            return false;
        }

        Name = string.Empty;
        Say(string.Empty);
        SetOpen(false);
        return true;
    }

    private void SetOpen(bool open)
    {
        if (IsOpen == open)
            return;
        IsOpen = open;
        PropertyChanged?.Invoke(this, OpenMoved);
    }

    private void Say(string text)
    {
        if (string.Equals(message, text, StringComparison.Ordinal))
            return;
        message = text;
        PropertyChanged?.Invoke(this, MessageMoved);
        // HasMessage is derived from the message, so both are raised together.
        PropertyChanged?.Invoke(this, HasMessageMoved);
    }
}
