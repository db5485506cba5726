using System.ComponentModel;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using FluentIcons.Common;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The shortcut editor's seat in the back office.
/// </summary>
/// <remarks>
/// The editing is the keyboard's own <see cref="ShortcutEditing"/> when it has one, else one made here.
/// This class adds only what the seat needs: knowing whether anyone is mid-way so a background refresh
/// never rebuilds under a person who has begun.
/// </remarks>
public sealed class ShortcutSettingsViewModel : LocalisedViewModel, IHostedSettingsScreen
{
    private readonly IShortcutOverrideStore store;
    private int edits;
    private bool refreshFailed;
    private string searchPlaceholder = string.Empty;
    private string pressKey = string.Empty;

    public string SavedNotice { get; private set; } = string.Empty;

    public string FindByKeyLabel { get; private set; } = string.Empty;

    public string ColumnCommand { get; private set; } = string.Empty;

    public string ColumnWhere { get; private set; } = string.Empty;

    public string ColumnKey { get; private set; } = string.Empty;

    public string FixedNote { get; private set; } = string.Empty;

    public string ClearLabel { get; private set; } = string.Empty;

    /// <param name="store">Read when refreshing.</param>
    public ShortcutSettingsViewModel(ILocaliser localiser, SaveShortcutProfileOperation save, IShortcutOverrideStore store, IActorSource actors, System.Action<IReadOnlyList<ShortcutBinding>> adopt)
    {
        System.ArgumentNullException.ThrowIfNull(localiser);
        System.ArgumentNullException.ThrowIfNull(save);
        System.ArgumentNullException.ThrowIfNull(store);
        System.ArgumentNullException.ThrowIfNull(actors);
        System.ArgumentNullException.ThrowIfNull(adopt);
        Localiser = localiser;
        this.store = store;

        // The keyboard's own editing is reused when present so this page and the keyboard share
        // one working copy; the fallback is built only when the keyboard has none.
        var editing = localiser.Keyboard.Editing ?? new ShortcutEditing(save, store, actors, localiser.Keyboard, null, null);
        Editor = new ShortcutEditorViewModel(localiser, editing, Sections)
        {
            ShowsPlace = true,
            OffersTurnOff = true,
            IsCompact = true,
        };

        Editor.Saved += (_, count) =>
        {
            // A save that reports zero rows still shows the singular notice, so the toast never
            // reads as nothing saved.
            SavedNotice = Localiser.Plural(KeyboardStringKeys.EditSavedToast, System.Math.Max(count, 1), null);
            Notify(nameof(SavedNotice));
            Notify(nameof(HasSavedNotice));
        };

        Editor.PropertyChanged += (_, e) =>
        {
            // The saved notice is dropped only when the editor turns dirty again, so it stays up
            // until the next edit begins.
            if (e.PropertyName == nameof(ShortcutEditorViewModel.HasUnsavedEdits) && Editor.HasUnsavedEdits && SavedNotice.Length > 0)
            {
                SavedNotice = string.Empty;
                Notify(nameof(SavedNotice));
                Notify(nameof(HasSavedNotice));
            }

            if (e.PropertyName is nameof(ShortcutEditorViewModel.ChangedCount)
                or nameof(ShortcutEditorViewModel.OffCount)
                or nameof(ShortcutEditorViewModel.LineCount)
                or nameof(ShortcutEditorViewModel.IsFinding)
                or nameof(ShortcutEditorViewModel.HasUnsavedEdits))
            {
                // An empty property name tells bindings that every property may have changed,
                // which covers the chip counts, the placeholder and CanSave that all read these
                // editor values.
                Notify(string.Empty);
            }
        };

        // Resolve must run before Begin, since Begin builds rows whose text reads the labels and
        // calls Editor.Refresh.
        Resolve();
        Editor.Begin(ShortcutOverlay.DeparturesOf(localiser.Keyboard.Bindings));
    }

    public ILocaliser Localiser { get; }

    /// <summary>The editor — compact, with the place column and turning a key off offered.</summary>
    public ShortcutEditorViewModel Editor { get; }

    /// <summary>The sectioned rows — the same collection the editor owns, shown here under the page's own heading.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ShortcutEditRowViewModel> Rows => Editor.Rows;

    /// <summary>
    /// The search box's placeholder — the invitation to press a key while finding by key, else the search prompt.
    /// </summary>
    public string SearchPlaceholder => Editor.IsFinding ? pressKey : searchPlaceholder;

    public bool HasSavedNotice => SavedNotice.Length > 0;

    private string allText = string.Empty;
    private string changedText = string.Empty;
    private string offText = string.Empty;

    /// <summary>The filter chips' labels, each with its count.</summary>
    public string AllChipText => $"{allText} {Editor.LineCount}";

    public string ChangedChipText => $"{changedText} {Editor.ChangedCount}";

    public string OffChipText => $"{offText} {Editor.OffCount}";

    public bool IsFilterAll
    {
        get => Editor.Filter == ShortcutEditFilter.All;
        set => SetFilter(value, ShortcutEditFilter.All);
    }

    public bool IsFilterChanged
    {
        get => Editor.Filter == ShortcutEditFilter.Changed;
        set => SetFilter(value, ShortcutEditFilter.Changed);
    }

    public bool IsFilterOff
    {
        get => Editor.Filter == ShortcutEditFilter.Off;
        set => SetFilter(value, ShortcutEditFilter.Off);
    }

    private void SetFilter(bool chosen, ShortcutEditFilter filter)
    {
        // Radio semantics: the chip that was switched off afterwards changes nothing.
        if (chosen)
        {
            Editor.Filter = filter;
        }

        Notify(nameof(IsFilterAll));
        Notify(nameof(IsFilterChanged));
        Notify(nameof(IsFilterOff));
    }

    public string Query
    {
        get => Editor.Query;
        set
        {
            Editor.Query = value;
            Notify(nameof(Query));
        }
    }

    public bool IsCapturing => Editor.IsCapturing;

    public void BeginCapture(SalesCommand command) => Editor.BeginCapture(command);

    public void CancelCapture() => Editor.CancelCapture();

    public bool TryCapture(ShortcutChord chord) => Editor.TryCapture(chord);

    /// <summary>The editor's status line.</summary>
    public string Status => Editor.Status;

    public bool HasStatus => Editor.HasStatus;

    public bool CanSave => Editor.CanSave;

    public void Rebind(SalesCommand command, ShortcutChord chord)
    {
        edits++;
        Editor.Rebind(command, chord);
    }

    public void RestoreDefaults()
    {
        edits++;
        Editor.RestoreDefaults();
    }

    /// <summary>The save — through the editor, answered as a profile verdict.</summary>
    public async System.Threading.Tasks.Task<ShortcutProfileVerdict> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Counted before awaiting, so a refresh already in flight will not reload over the save's
        // outcome.
        edits++;

        // A clash is reported as conflicting; every other non-saved outcome as unusable.
        return await Editor.SaveAsync(cancellationToken) switch
        {
            ShortcutEditOutcome.Saved => ShortcutProfileVerdict.Applied,
            ShortcutEditOutcome.Conflicts => ShortcutProfileVerdict.Conflicts,
            _ => ShortcutProfileVerdict.Unusable,
        };
    }

    /// <summary>
    /// True while there is a look worth protecting — a key being chosen, a clash, or edits not yet saved.
    /// </summary>
    public bool HoldsUnsavedEdits => Editor.IsCapturing || Editor.HasClash || Editor.HasUnsavedEdits;

    /// <summary>
    /// A background reread of the working copy — but only one that can cost the editor nothing: no
    /// unsaved look is held, and the screen has not begun anything since it was asked.
    /// </summary>
    /// <remarks>
    /// Only rows whose <see cref="ShortcutOverride.RoleUid"/> is <see cref="System.Guid.Empty"/> are kept; any other
    /// row belongs to another owner that this single-hand editor has no place to hold, so the refresh passes it over.
    /// </remarks>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        if (HoldsUnsavedEdits)
        {
            return;
        }

        // Every rebind, restore and save bumps edits; the count taken here lets the refresh notice
        // anything begun while the store was being read.
        var seen = edits;

        try
        {
            // The store is read off the UI thread, and ConfigureAwait(true) returns to it because
            // Reload touches bound collections.
            var machine = await System.Threading.Tasks.Task.Run(() =>
            {
                var rows = new List<ShortcutOverride>();
                // Only rows with an empty RoleUid are kept; overrides owned by any role are passed
                // over.
                rows.AddRange(store.All().Where(each => each.RoleUid == System.Guid.Empty));

                return (IReadOnlyList<ShortcutOverride>)rows;
            }).ConfigureAwait(true);

            // Checked again after the read: a key press or edit during the await means reloading
            // now would overwrite it, so the result is thrown away.
            if (seen != edits || HoldsUnsavedEdits)
            {
                return;
            }

            Editor.Reload(machine);

            if (refreshFailed)
            {
                refreshFailed = false;
            }
        }
        catch (System.Exception e) when (e is not System.OutOfMemoryException)
        {
            // A failed read drops any pending look instead of leaving the editor half in step with
            // the store, unless the screen began something while the store was being read.
            refreshFailed = true;
            if (seen == edits && !HoldsUnsavedEdits)
            {
                Editor.Abandon();
            }
        }
    }

    /// <summary>Leaving the screen ends waiting for a key — and drops every look not written.</summary>
    public void Hidden()
    {
        Editor.Abandon();
    }

    protected override void Resolve()
    {
        searchPlaceholder = Localiser.Text(KeyboardStringKeys.SetupFind);
        pressKey = Localiser.Text(KeyboardStringKeys.SetupPressKey);
        FindByKeyLabel = Localiser.Text(KeyboardStringKeys.SetupFindByKey);
        ColumnCommand = Localiser.Text(SettingsStringKeys.ShortcutsColumnCommand);
        ColumnWhere = Localiser.Text(KeyboardStringKeys.EditorColumnWhere);
        ColumnKey = Localiser.Text(SettingsStringKeys.ShortcutsColumnKey);
        FixedNote = Localiser.Text(KeyboardStringKeys.FixedNote);
        ClearLabel = Localiser.Text(KeyboardStringKeys.ClearSearch);
        allText = Localiser.Text(KeyboardStringKeys.FilterAll);
        changedText = Localiser.Text(KeyboardStringKeys.EditChangedFilter);
        offText = Localiser.Text(KeyboardStringKeys.FilterOff);

        Editor.Refresh();
    }

    /// <summary>Every entry the editor offers, grouped into its sections; a section with no entries is left out.</summary>
    private List<ShortcutEditSection> Sections()
    {
        var map = Localiser.Keyboard;
        var sections = new List<ShortcutEditSection>();
        // Shared across every Entries call, so a command is listed only in the first section that
        // claims it; section order therefore decides where a shared command appears.
        var seen = new HashSet<SalesCommand>();

        void Section(string id, System.Func<string> heading, Symbol icon, List<ShortcutEditEntry> entries)
        {
            // A group with no rows after filtering gets no heading at all.
            if (entries.Count > 0)
            {
                sections.Add(new ShortcutEditSection(id, heading, icon, entries));
            }
        }

        ShortcutEditEntry Entry(ShortcutBinding binding)
        {
            var command = binding.Command;

            // Every command but Cancel is a plain single key; Cancel is shown as a clear row
            // carrying its current chord.
            if (command != SalesCommand.ClearSale)
            {
                return new ShortcutEditEntry(
                    command,
                    () => Localiser.Text(SalesText.KeyFor(command)),
                    () => binding.Screen is null ? ShortcutPlaceText.Of(Localiser, binding) : string.Empty,
                    ShortcutEditKind.Command,
                    null,
                    default);
            }

            return new ShortcutEditEntry(
                command,
                () => Localiser.Text(SalesText.KeyFor(command)),
                () => binding.Screen is null ? ShortcutPlaceText.Of(Localiser, binding) : string.Empty,
                ShortcutEditKind.Fixed,
                null,
                map.ChordFor(command));
        }

        List<ShortcutEditEntry> Entries(System.Func<ShortcutBinding, bool> where) => ShortcutProfile.Shipped
            // The rows the profile puts nothing on are not offered to rebinding at all.
            // seen.Add keeps a command that more than one group or screen answers to a single row.
            .Where(binding => !ShortcutProfile.IsPerformedByNothing(binding.Command) && where(binding) && seen.Add(binding.Command))
            .Select(Entry)
            .ToList();

        Section("g1", () => Localiser.Text(SettingsStringKeys.ShortcutsGroupMove), Symbol.ScanObject, Entries(binding => binding.Group == SalesCommandGroup.Selling));

        // The tender rows: the shipped tender bindings, then one row per tender method the keyboard lists.
        var method = Entries(binding => binding.Group == SalesCommandGroup.Payment);

        foreach (var shown in map.Tender)
        {
            method.Add(new ShortcutEditEntry(
                SalesCommand.None,
                () => TenderName(shown),
                () => Localiser.Text(KeyboardStringKeys.PlaceCounter),
                ShortcutEditKind.Method,
                shown,
                default));
        }

        Section("g2", () => Localiser.Text(SettingsStringKeys.ShortcutsGroupTender), Symbol.Money, method);
        Section("g3", () => Localiser.Text(SettingsStringKeys.ShortcutsGroupNumbers), Symbol.NumberSymbol, Entries(binding => binding.Group == SalesCommandGroup.CashManagement));
        Section("g4", () => Localiser.Text(SettingsStringKeys.ShortcutsGroupPage), Symbol.Add, Entries(binding => binding.Group == SalesCommandGroup.Navigation));

        // The line rows close with the scan's cancel, a fixed key on Delete.
        var cancel = Entries(binding => binding.Group == SalesCommandGroup.Anywhere);
        // This row has no command and shows a fixed Delete chord; it is not one of the shipped
        // bindings.
        cancel.Add(new ShortcutEditEntry(SalesCommand.None, () => Localiser.Text(SalesText.KeyFor(SalesCommand.ProductSearch)), () => Localiser.Text(SettingsStringKeys.ShortcutsCancelScanPlace), ShortcutEditKind.Fixed, default, ShortcutChord.Of(ShortcutKey.Delete)));
        Section("g6", () => Localiser.Text(SettingsStringKeys.ShortcutsGroupLine), Symbol.NumberSymbol, cancel);

        Section("page-every", () => Localiser.Text(KeyboardStringKeys.EditAllPages), Symbol.Attach, Entries(binding => binding.Group == SalesCommandGroup.Page && binding.Screen is null));

        Section("page-own", () => Localiser.Text(KeyboardStringKeys.EditPageOwn), Symbol.Attach, Entries(binding => binding.Group == SalesCommandGroup.Page && binding.Screen is not null));

        return sections;
    }

    /// <summary>
    /// A custom name wins over the resource name; with neither the row's name is empty.
    /// </summary>
    private string TenderName(TenderShortcut method) => method.CustomName.Length > 0
        ? method.CustomName
        : method.NameKey.Length > 0
            ? Localiser.Text(ResourceKey.For(method.NameKey))
            : string.Empty;
}
