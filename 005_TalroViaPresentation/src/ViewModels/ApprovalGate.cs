using System;
using System.ComponentModel;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The surface that shows an approval prompt: open it on a prompt, or close it.</summary>
public interface IApprovalSurface
{
    /// <summary>Records <paramref name="prompt" /> and brings the surface on screen.</summary>
    void OpenApproval(ApprovalPromptViewModel prompt);

    /// <summary>Records that the prompt is no longer open.</summary>
    void CloseApproval();

    /// <summary>The catalogue key of a recovery sentence the surface carries under its error, or <c>null</c> when there is none.</summary>
    ResourceKey? Reassurance => null;
}

/// <summary>Holds the one approval prompt that is on screen, cancelling any prompt it replaces or closes, and announces when that changes.</summary>
public sealed class ApprovalGate : INotifyPropertyChanged
{
    /// <summary>
    /// Event arguments are shared, as both announcements always carry the same property names.
    /// </summary>
    private static readonly PropertyChangedEventArgs PromptMoved = new(nameof(Prompt));
    private static readonly PropertyChangedEventArgs OpenMoved = new(nameof(IsOpen));

    /// <summary>Supplies the current localiser each time it is asked for.</summary>
    public Func<ILocaliser>? WarmLocaliser { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What to ask, or <c>null</c> when the surface has nothing to say. Announces both directions.</summary>
    public ApprovalPromptViewModel? Prompt { get; private set; }

    /// <summary>Whether a question is on screen — the switch the mounted surface is bound to.</summary>
    public bool IsOpen => Prompt is not null;

    /// <summary>Opens the surface on <paramref name="prompt" />. The instance is taken as-is; the opener keeps it.</summary>
    public void Open(ApprovalPromptViewModel prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);

        // A prompt that is replaced is cancelled first.
        Prompt?.Cancel();

        // The previous prompt is cancelled before the new one is stored, so at most one prompt is
        // ever live.
        Prompt = prompt;
        Announce();
    }

    /// <summary>Closes the surface and discards the prompt.</summary>
    public void Close()
    {
        // Closing an already closed gate neither cancels anything nor raises change events.
        if (Prompt is null)
        {
            return;
        }

        // Closing cancels the prompt, whatever closed it.
        Prompt.Cancel();
        // Prompt is cleared after Cancel, so a Cancel that reaches back into the gate still sees
        // the prompt as open.
        Prompt = null;
        Announce();
    }

    private void Announce()
    {
        // Prompt is announced before IsOpen, so a binding on IsOpen reads the prompt it switches
        // to.
        PropertyChanged?.Invoke(this, PromptMoved);
        PropertyChanged?.Invoke(this, OpenMoved);
    }
}
