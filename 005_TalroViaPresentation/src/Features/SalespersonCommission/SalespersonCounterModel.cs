/*
 * Backs a chip showing which salesperson is set on the cart, plus a modal chooser for picking or
 * clearing one. The cart's salesperson is read through the services object and mirrored in a local
 * uid. That uid drives the displayed name, which Rename rebuilds from the cached names and the
 * localised texts. ReloadAsync reads the offered people via Task.Run and merges overlapping
 * requests: one read runs at a time, and later calls set a flag that repeats its loop. A pick in
 * the chooser writes to the cart, refreshes the name and closes the modal.
 */
using TalroVia.Application.SalespersonCommission;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
namespace TalroVia.Presentation.Features.SalespersonCommission;
[EditionFeature(Feature.SalespersonCommission)]
public sealed class SalespersonCounterModel : LocalisedViewModel, ISalespersonModal
{
    private readonly SalespersonCounterServices services;
    /// <summary>
    /// Uid-to-name map from the latest read; until a read succeeds, Rename finds nothing here.
    /// </summary>
    private readonly Dictionary<Guid, string> names = [];
    /// <summary>
    /// Uid last mirrored from the cart; Guid.Empty means no salesperson.
    /// </summary>
    private Guid shown;
    private bool loaded;
    /// <summary>
    /// The running read, if any; ReloadAsync hands it back instead of starting another.
    /// </summary>
    private Task? inFlight;
    /// <summary>
    /// Set by a call made during a read, so the read's loop runs once more with fresh data.
    /// </summary>
    private bool loadAgain;
    private bool isOpen;
    public string Title { get; private set; } = string.Empty;
    public string HintText { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string SelectLabel { get; private set; } = string.Empty;
    public string RemoveLabel { get; private set; } = string.Empty;
    public string Caption { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string AccessibleName { get; private set; } = string.Empty;
    public SalespersonCounterModel(SalespersonCounterServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        Chooser = new SalespersonChooserModel(services.Localiser);
        Chooser.Chosen += (_, uid) => Choose(uid);
        // Runs after Chooser is created because Resolve calls Chooser.Refresh.
        Resolve();
    }
    public event EventHandler? OpenRequested;
    public SalespersonChooserModel Chooser { get; }
    public bool IsOpen => isOpen;
    public object? Body => Chooser;
    public bool CanRemove => shown != Guid.Empty;
    public void Enter() => Chooser.ChooseHighlighted();
    public void Move(int direction) => Chooser.MoveHighlight(direction);
    public void Remove() => Chooser.RemoveCurrent();
    public bool Dismiss()
    {
        if (!isOpen) return false;
        SetOpen(false);
        return true;
    }
    private void SetOpen(bool value)
    {
        if (isOpen == value) return;
        isOpen = value;
        Notify(nameof(IsOpen));
    }
    public bool ShowsChip => services.Credits();
    public bool IsNone => shown == Guid.Empty;
    public string Keystroke => services.Keystroke();
    public bool HasKeystroke => Keystroke.Length > 0;
    public bool IsLoaded => loaded;
    /// <summary>
    /// On a cart change, an empty property name signals that every property may have changed.
    /// </summary>
    public void OnCartRefreshed()
    {
        Guid current = services.CurrentOnCart();
        if (current != shown)
        {
            shown = current;
            Chooser.SetCurrent(current);
            Rename();
            Notify(string.Empty);
        }
        // Starts a read only when a salesperson is set, no names have loaded and no read is
        // running, so the chip can resolve a name; the task is not awaited.
        if (current != Guid.Empty && !loaded && inFlight is null && services.Credits())
            ReloadAsync();
    }
    public bool RequestOpen()
    {
        if (!ShowsChip) return false;
        if (!isOpen)
        {
            Chooser.Open();
            SetOpen(true);
            ReloadAsync();
        }
        // Raised even when the modal was already open.
        OpenRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }
    public Task OnShownAsync()
    {
        Notify(nameof(ShowsChip));
        Notify(nameof(Keystroke));
        Notify(nameof(HasKeystroke));
        return services.Credits() ? ReloadAsync() : Task.CompletedTask;
    }
    public Task ReloadAsync()
    {
        Task? running = inFlight;
        if (running is not null)
        {
            loadAgain = true;
            return running;
        }
        Task task = ReadAsync();
        inFlight = task;
        // If ReadAsync finished without pausing, its finally cleared inFlight before the
        // assignment above, so the finished task would otherwise stay stored and be returned
        // forever.
        if (task.IsCompleted) inFlight = null;
        return task;
    }
    private async Task ReadAsync()
    {
        try
        {
            do
            {
                loadAgain = false;
                // Taken before the read so the removal check and the later recheck compare against
                // the same uid.
                Guid asked = services.CurrentOnCart();
                (IReadOnlyList<Salesperson> people, bool removed, string departedName) = await Task.Run(() =>
                {
                    IReadOnlyList<Salesperson> people = services.Source.Offered();
                    // Removed means the cart's salesperson is not among those offered; their name
                    // is fetched in the same background work for the warning.
                    bool removed = asked != Guid.Empty && !people.Any(person => person.Uid == asked);
                    return (people, removed, removed ? services.NameOf(asked) : string.Empty);
                }).ConfigureAwait(true);
                names.Clear();
                foreach (Salesperson person in people) names[person.Uid] = person.Name;
                loaded = true;
                Chooser.SetPeople(people);
                // Rechecks the cart so a choice made while the read ran is not cleared.
                if (removed && services.CurrentOnCart() == asked)
                {
                    services.SetOnCart(Guid.Empty);
                    TellDropped(departedName);
                }
                shown = services.CurrentOnCart();
                Chooser.SetCurrent(shown);
                Rename();
                Notify(string.Empty);
            }
            while (loadAgain);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Loaded stays true only if names hold data from an earlier read; the exception still
            // reaches the caller.
            loaded = loaded && names.Count > 0;
            throw;
        }
        finally
        {
            inFlight = null;
        }
    }
    protected override void Resolve()
    {
        Caption = services.Localiser.Text(SalespersonCommissionStringKeys.ChipLabel);
        Title = services.Localiser.Text(SalespersonCommissionStringKeys.ChooserTitle);
        HintText = services.Localiser.Text(SalespersonCommissionStringKeys.ChooserSelectHint);
        CancelLabel = services.Localiser.Text(SalespersonCommissionStringKeys.ChooserCancel);
        SelectLabel = services.Localiser.Text(SalespersonCommissionStringKeys.ChooserSelect);
        Chooser.Refresh();
        Rename();
    }
    private void Choose(Guid uid)
    {
        services.SetOnCart(uid);
        shown = services.CurrentOnCart();
        Chooser.SetCurrent(shown);
        Rename();
        Notify(string.Empty);
        SetOpen(false);
    }
    private void Rename()
    {
        string none = services.Localiser.Text(SalespersonCommissionStringKeys.ChipNone);
        // Example: with no salesperson the name is the none text; with a uid not yet in names it
        // is empty, and the two texts below fall back to the none text.
        Name = shown == Guid.Empty ? none : names.TryGetValue(shown, out string? name) ? name : string.Empty;
        AccessibleName = services.Localiser.Text(SalespersonCommissionStringKeys.ChipAccessible, new Dictionary<string, string>
        {
            ["name"] = Name.Length > 0 ? Name : none,
        });
        RemoveLabel = services.Localiser.Text(SalespersonCommissionStringKeys.ChooserRemove, new Dictionary<string, string>
        {
            ["name"] = Name.Length > 0 ? Name : none,
        });
    }
    private void TellDropped(string name)
    {
        // This local shadows the field; an empty departed name falls back to the chip label.
        string shown = name.Length > 0 ? name : services.Localiser.Text(SalespersonCommissionStringKeys.ChipLabel);
        // With no notifier the warning is skipped, though the cart was already cleared.
        services.Notifier?.Warning(services.Localiser.Text(SalespersonCommissionStringKeys.Dropped, new Dictionary<string, string>
        {
            ["name"] = shown,
        }));
    }
}
