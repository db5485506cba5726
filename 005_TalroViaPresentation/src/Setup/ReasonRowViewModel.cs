using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using System.Windows.Input;

namespace TalroVia.Presentation.Setup;

/// <summary>One name in the set, held while its chip is on screen: the
/// move and remove actions, each carrying the committed name, and - where
/// the name has a second level - the choice of where a return goes. A
/// remove runs in one press, no confirmation.</summary>
public sealed class ReasonRowViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IReadOnlyList<ReturnGoesChoiceViewModel>? choices;
    private readonly Func<ReturnDisposition>? goes;
    private readonly Action<ReturnDisposition>? setGoes;
    private readonly ViewModels.SetupPartCommand moveUp;
    private readonly ViewModels.SetupPartCommand moveDown;
    private readonly ViewModels.SetupPartCommand remove;
    private bool canMoveUp;
    private bool canMoveDown;
    private bool isNew;

    public ReasonRowViewModel(
        ILocaliser localiser,
        TokenListEditorViewModel list,
        string name,
        IReadOnlyList<ReturnGoesChoiceViewModel>? choices = null,
        Func<ReturnDisposition>? goes = null,
        Action<ReturnDisposition>? setGoes = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(name);

        this.localiser = localiser;
        this.choices = choices;
        this.goes = goes;
        this.setGoes = setGoes;

        Name = name;

        // The commands carry the name given at construction; a rename creates a new row, so that
        // name stays the committed one.
        moveUp = new ViewModels.SetupPartCommand(() => list.Move(name, -1), () => canMoveUp);
        moveDown = new ViewModels.SetupPartCommand(() => list.Move(name, 1), () => canMoveDown);
        // A remove runs straight away; the row drops on the list's next sync.
        remove = new ViewModels.SetupPartCommand(() => list.Remove(name));

        RemoveLabel = string.Empty;
        MoveUpLabel = string.Empty;
        MoveDownLabel = string.Empty;
        GoesName = string.Empty;
        NewText = string.Empty;

        Resolve();
    }

    /// <summary>The committed name the actions carry.</summary>
    public string Name { get; }

    /// <summary>True when the name has a second level - a destination
    /// choice for its returns.</summary>
    public bool HasGoes => choices is not null;

    /// <summary>The destination choices. Empty when
    /// <see cref="HasGoes"/> is false.</summary>
    public IReadOnlyList<ReturnGoesChoiceViewModel> Choices => choices ?? [];

    /// <summary>The destination currently chosen among
    /// <see cref="Choices"/>. Setting a destination different from the
    /// held one hands it on.</summary>
    public ReturnGoesChoiceViewModel? SelectedGoes
    {
        // Read each time from the goes callback, so the selection follows the held value rather
        // than a copy.
        get => goes is null
            ? null
            : choices?.FirstOrDefault(choice => choice.Kind == goes());
        set
        {
            // Ignores a null, a row without a destination, or the value already held, so a
            // rebinding that sends the same choice makes no change.
            if (value is null || goes is null || setGoes is null || value.Kind == goes())
            {
                return;
            }

            setGoes(value.Kind);
            Notify(nameof(SelectedGoes));
        }
    }

    /// <summary>True when a move up would change the order.</summary>
    public bool CanMoveUp => canMoveUp;

    /// <summary>True when a move down would change the order.</summary>
    public bool CanMoveDown => canMoveDown;

    /// <summary>True while the row stands for a newly added name.</summary>
    public bool IsNew => isNew;

    public ICommand MoveUpCommand => moveUp;

    public ICommand MoveDownCommand => moveDown;

    public ICommand RemoveCommand => remove;

    public string RemoveLabel { get; private set; }

    public string MoveUpLabel { get; private set; }

    public string MoveDownLabel { get; private set; }

    /// <summary>The destination choice's label.</summary>
    public string GoesName { get; private set; }

    /// <summary>The text for a new row.</summary>
    public string NewText { get; private set; }

    /// <summary>Fed by the chip set on every sync; only what changed
    /// notifies. A change in a move's state raises that command's
    /// can-execute too.</summary>
    public void Update(int index, int count, bool added)
    {
        // With a count of 1, neither move is possible; a count of 3 at index 1 allows both.
        var up = index > 0;
        var down = index < count - 1;

        if (up != canMoveUp)
        {
            canMoveUp = up;
            Notify(nameof(CanMoveUp));
            // Raising can-execute makes the bound buttons re-check their enabled state, which
            // reads canMoveUp.
            moveUp.Raise();
        }

        if (down != canMoveDown)
        {
            canMoveDown = down;
            Notify(nameof(CanMoveDown));
            moveDown.Raise();
        }

        if (added != isNew)
        {
            isNew = added;
            Notify(nameof(IsNew));
        }
    }

    protected override void Resolve()
    {
        // Each label names its own row's item, so the labels differ from one row to the next.
        var args = new Dictionary<string, string>(StringComparer.Ordinal) { ["item"] = Name };

        RemoveLabel = localiser.Text(SetupPartsStringKeys.TokensRemove, args);
        MoveUpLabel = localiser.Text(SetupPartsStringKeys.TokensMoveUp, args);
        MoveDownLabel = localiser.Text(SetupPartsStringKeys.TokensMoveDown, args);
        GoesName = localiser.Text(SetupReturnsStringKeys.GoesRowName, args);
        NewText = localiser.Text(SetupReturnsStringKeys.ReasonNew);
    }
}
