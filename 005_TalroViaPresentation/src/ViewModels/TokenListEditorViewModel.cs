using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// An editable list of short texts (return reasons, expiry override reasons) behind a
/// <see cref="TokenListEditor"/>: an entry to type a new one into, the chips already held, and
/// remove / move-up / move-down on each chip. Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class TokenListEditorViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly bool addAnywhere;
    private readonly Func<string, string?>? itemCheck;
    private readonly Func<string, string>? normalise;
    private readonly ResourceKey emptyText;
    private readonly ResourceKey addLabel;
    private readonly List<string> values = new();
    private readonly SetupPartCommand addCommand;

    /// <param name="entry">The box a new item is typed into; its input rule judges the text.</param>
    /// <param name="limit">How many items the list may hold.</param>
    /// <param name="addAnywhere">Whether Enter may add while the entry is still empty (the add is then refused by the entry's rule) rather than only once something is typed.</param>
    /// <param name="values">The items the list opens with.</param>
    /// <param name="itemCheck">A screen's own check of a new item: the refusal to show, or null when it may be added.</param>
    /// <param name="normalise">Shapes a typed item before it is checked and added.</param>
    public TokenListEditorViewModel(
        ILocaliser localiser,
        InputField entry,
        int limit,
        bool addAnywhere = false,
        IEnumerable<string>? values = null,
        Func<string, string?>? itemCheck = null,
        Func<string, string>? normalise = null,
        ResourceKey emptyText = default,
        ResourceKey addLabel = default)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(entry);
        this.localiser = localiser;
        Entry = entry;
        Limit = Math.Max(0, limit);
        this.addAnywhere = addAnywhere;
        this.itemCheck = itemCheck;
        this.normalise = normalise;
        this.emptyText = emptyText;
        this.addLabel = addLabel;
        addCommand = new SetupPartCommand(() => Add(), () => CanAdd);
        AddCommand = addCommand;
        RemoveCommand = new SetupPartCommand(value => { if (value is string name) Remove(name); });
        MoveUpCommand = new SetupPartCommand(value => { if (value is string name) Move(name, -1); });
        MoveDownCommand = new SetupPartCommand(value => { if (value is string name) Move(name, 1); });
        Entry.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InputField.Text))
            {
                NotifyCanAdd();
            }
        };
        if (values is not null)
        {
            this.values.AddRange(values.Take(Limit));
        }

        Items = Tokens();
        Resolve();
    }

    /// <summary>Raised after every add, remove, move or replacement of the list.</summary>
    public event EventHandler? Changed;

    /// <summary>The box a new item is typed into.</summary>
    public InputField Entry { get; }

    /// <summary>How many items the list may hold.</summary>
    public int Limit { get; }

    /// <summary>The items, in order.</summary>
    public IReadOnlyList<string> Values => values;

    /// <summary>The items as the editor's chips.</summary>
    public IReadOnlyList<TokenItem> Items { get; private set; }

    public bool HasNone => values.Count == 0;

    /// <summary>Whether there is room for another item (and, unless added anywhere, something typed).</summary>
    public bool CanAdd => values.Count < Limit && (addAnywhere || Entry.Text.Trim().Length > 0);

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }

    public string NoneText { get; private set; } = string.Empty;
    public string AddText { get; private set; } = string.Empty;

    /// <summary>Adds what is typed: refused in the entry when its rule or the screen's check refuses it; an item already held is not added twice.</summary>
    public bool Add()
    {
        if (values.Count >= Limit)
        {
            return false;
        }

        if (normalise is not null)
        {
            Entry.Text = normalise(Entry.Text);
        }

        Entry.IsRequired = true;
        if (Entry.Check().Blocks)
        {
            return false;
        }

        string text = Entry.Text.Trim();
        if (itemCheck?.Invoke(text) is { Length: > 0 } refusal)
        {
            Entry.Refuse(refusal);
            return false;
        }

        if (!values.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(text);
            Publish();
        }

        Entry.Clear();
        return true;
    }

    /// <summary>Removes the named item.</summary>
    public void Remove(string name)
    {
        int at = IndexOf(name);
        if (at < 0)
        {
            return;
        }

        values.RemoveAt(at);
        Publish();
    }

    /// <summary>Moves the named item up (negative) or down (positive), stopping at either end.</summary>
    public void Move(string name, int delta)
    {
        int at = IndexOf(name);
        int to = Math.Clamp(at + delta, 0, values.Count - 1);
        if (at < 0 || to == at)
        {
            return;
        }

        values.RemoveAt(at);
        values.Insert(to, name);
        Publish();
    }

    /// <summary>Replaces the whole list, e.g. with the saved or the shipped one.</summary>
    public void SetValues(IEnumerable<string> replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        values.Clear();
        values.AddRange(replacement.Take(Limit));
        Entry.Clear();
        Publish();
    }

    protected override void Resolve()
    {
        NoneText = emptyText.IsPresent ? localiser.Text(emptyText) : string.Empty;
        AddText = addLabel.IsPresent ? localiser.Text(addLabel) : string.Empty;
    }

    private int IndexOf(string name) => values.FindIndex(value => string.Equals(value, name, StringComparison.Ordinal));

    private IReadOnlyList<TokenItem> Tokens() => values.Select(value => new TokenItem(value)).ToList();

    private void Publish()
    {
        Items = Tokens();
        Notify(nameof(Items));
        Notify(nameof(Values));
        Notify(nameof(HasNone));
        NotifyCanAdd();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyCanAdd()
    {
        Notify(nameof(CanAdd));
        addCommand.Raise();
    }
}
