namespace TalroVia.Presentation.Purchases;

/// <summary>
/// Holds one product's pack choices and the chosen one. Every load gets a generation number, and
/// only the latest load may write its result.
/// </summary>
public sealed class EntryPackState
{
    private readonly Func<Guid, (IReadOnlyList<PackChoice> Choices, bool Kept)> read;
    private readonly Action changed;

    private IReadOnlyList<PackChoice> choices = Array.Empty<PackChoice>();
    private PackChoice? selected;
    private Task loading = Task.CompletedTask;
    private int generation;

    public EntryPackState(Func<Guid, (IReadOnlyList<PackChoice> Choices, bool Kept)> read, Action changed)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(changed);

        this.read = read;
        this.changed = changed;
    }

    public IReadOnlyList<PackChoice> Choices => choices;

    /// <summary>
    /// A single choice offers nothing to pick, so a control is shown only for two or more.
    /// </summary>
    public bool HasPacks => choices.Count > 1;

    public PackChoice? Selected => selected;

    public Task Loading => loading;

    /// <summary>Chooses the count saved on a row being edited.</summary>
    public bool TrySelect(PackChoice value)
    {
        // Rejects null, a value already chosen, and a value outside the current list; a reference
        // from an older list is also rejected.
        if (value is null || ReferenceEquals(value, selected) || !choices.Contains(value))
        {
            return false;
        }

        selected = value;
        return true;
    }

    /// <summary>Reads the product's counts off the UI thread and only replaces the choice list.</summary>
    public Task Begin(Guid productUid)
    {
        // The increment happens before the list is emptied, so an older read that finishes later
        // finds a different number and drops its result.
        int mine = ++generation;
        Set(Array.Empty<PackChoice>(), null);

        loading = LoadAsync(productUid, mine);
        return loading;
    }

    /// <summary>New work invalidates an older read and removes any pack control immediately.</summary>
    public void Clear()
    {
        ++generation;
        Set(Array.Empty<PackChoice>(), null);
    }

    private async Task LoadAsync(Guid productUid, int mine)
    {
        (IReadOnlyList<PackChoice> read, bool kept) = await Task.Run(() => this.read(productUid)).ConfigureAwait(true);
        // A later Begin or Clear has raised the generation; the older result is discarded.
        if (mine != generation)
        {
            return;
        }

        // With zero or one choice nothing is selected. When Kept is true the starting pack is
        // used, falling back to the first one; otherwise PackEntry picks the start.
        PackChoice? chosen = read.Count > 1
            ? kept
                ? LibraryLines.StartingPack(read) ?? read[0]
                : PackEntry.StartingChoice(read)
            : null;
        Set(read, chosen);
    }

    /// <summary>
    /// Every change goes through here so the callback always runs once the list and the selection
    /// agree.
    /// </summary>
    private void Set(IReadOnlyList<PackChoice> next, PackChoice? chosen)
    {
        choices = next;
        selected = chosen;
        changed();
    }
}
