using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>One work page the shipped menu holds for the industry: its
/// show/hide check and its one-line note.</summary>
public sealed class PageInMenuChoice : LocalisedViewModel
{
    private readonly Action edited;
    private bool isShown;

    public PageInMenuChoice(
        string code,
        string name,
        string note,
        bool isShown,
        Action edited)
    {
        // Code, name and note are fixed for the life of the row; only IsShown changes.
        Code = code;
        Name = name;
        Note = note;
        this.isShown = isShown;
        this.edited = edited;
    }

    /// <summary>The code the setting stores.</summary>
    public string Code { get; }

    /// <summary>The page's name in the navigation (localised).</summary>
    public string Name { get; }

    /// <summary>One line on what the page covers - never its code.</summary>
    public string Note { get; }

    /// <summary>True when the note is not empty.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>True when the page is shown in the menu. A change with
    /// the same value raises nothing.</summary>
    public bool IsShown
    {
        get => isShown;

        set
        {
            // Setting the same value raises neither the notification nor the edit callback, so a
            // redundant set never marks the page pending.
            if (isShown == value)
            {
                return;
            }

            isShown = value;
            Notify(nameof(IsShown));
            edited();
        }
    }

    /// <summary>Puts the page onto newly loaded values - every change
    /// notifies, whatever moved.</summary>
    internal void Put(bool shown)
    {
        // Unlike the IsShown setter, this never calls the edit callback; loads, discards and
        // resets use it so they are not taken as user edits.
        isShown = shown;
        Notify(nameof(IsShown));
    }

    protected override void Resolve()
    {
    }
}
