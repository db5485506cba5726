namespace TalroVia.Presentation.Features.Labels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

/// <summary>
/// One category as the Categories dialog sees it: its name, its own
/// product count, whether it is ticked on to this design and,
/// separately, which other design or older template it prints with now.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class CategoryRowViewModel : INotifyPropertyChanged
{
    readonly Action changed;
    bool isTicked;

    public CategoryRowViewModel(
        LabelCategoryChoice choice,
        bool usesThis,
        string otherDesign,
        string countText,
        string usesText,
        string nowUsesText,
        Action changed)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(otherDesign);
        ArgumentNullException.ThrowIfNull(changed);

        Choice = choice;
        UsesThis = usesThis;
        OtherDesign = otherDesign;
        CountText = countText;
        UsesText = usesText;
        NowUsesText = nowUsesText;
        isTicked = usesThis;
        this.changed = changed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LabelCategoryChoice Choice { get; }

    public string Name => Choice.Name;

    /// <summary>
    /// The category as it was first opened, so the save writes only what
    /// actually moved rather than restating every line of the list.
    /// </summary>
    public bool UsesThis { get; }

    /// <summary>
    /// The name of the design or older template this category prints
    /// with now, or empty when it uses this design or none is known.
    /// </summary>
    public string OtherDesign { get; }

    public string CountText { get; }

    public string UsesText { get; }

    public string NowUsesText { get; }

    public bool ShowsUses => UsesThis && UsesText.Length > 0;

    public bool ShowsNowUses => OtherDesign.Length > 0 && !UsesThis;

    public bool IsTicked
    {
        get => isTicked;
        set
        {
            if (isTicked == value)
            {
                return;
            }

            isTicked = value;
            PropertyChanged?.Invoke(this, new(nameof(IsTicked)));
            changed();
        }
    }

    /// <summary>
    /// Ticked on here while printing with another design now, so the save
    /// would move it away from that design.
    /// </summary>
    public bool Moves => IsTicked && OtherDesign.Length > 0 && !UsesThis;
}

/// <summary>
/// The dialog for printing several categories with one design: a
/// search, one row per category with a tick, and a summary that says
/// in a full sentence what the save will do — including which categories
/// it will move away from another design. Pure and unit-testable: no
/// dialog object model, a plain result through <see cref="Saved"/>.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class CategoriesDialogViewModel : LocalisedViewModel
{
    readonly DesignsServices services;
    readonly DesignsWords words;

    bool isSaving;
    readonly List<CategoryRowViewModel> all = [];
    string search = string.Empty;
    string banner = string.Empty;

    /// <summary>
    /// The design this dialog prints with, its name as the operator reads
    /// it, and a read of every category's assignment taken when it opened.
    /// </summary>
    /// <param name="snapshot">
    /// Every category's assignment, read once for the whole dialog.
    /// </param>
    public CategoriesDialogViewModel(
        DesignsServices services,
        DesignsWords words,
        Guid designUid,
        string designName,
        DesignsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(designName);
        ArgumentNullException.ThrowIfNull(snapshot);

        this.services = services;
        this.words = words;
        DesignUid = designUid;
        DesignName = designName;
        Rows = [];

        Dictionary<Guid, string> nameOf = snapshot.Designs.ToDictionary(
            design => design.Uid,
            design => design.Name);

        foreach (LabelTemplate old in snapshot.OlderTemplates)
        {
            nameOf[old.Uid] = old.Name;
        }

        // Rows are sorted once by name in the current culture, ignoring case; filtering later
        // keeps this order because it walks the same list.
        foreach (LabelCategoryChoice choice in snapshot.Categories.OrderBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A category uses this design only when its design assignment points at this uid; a
            // category with no design assignment starts unticked.
            bool usesThis = snapshot.DesignAssignments.TryGetValue(choice.Uid, out Guid assigned) &&
                assigned == designUid;

            string otherDesign = string.Empty;
            if (!usesThis)
            {
                // A design assignment wins over an older template assignment; an assignment whose
                // uid has no known name leaves the row with no other design, so it is never
                // reported as moving.
                if (snapshot.DesignAssignments.TryGetValue(choice.Uid, out Guid moved) &&
                    nameOf.TryGetValue(moved, out string? movedName))
                {
                    otherDesign = movedName;
                }
                else if (snapshot.TemplateAssignments.TryGetValue(choice.Uid, out Guid older) &&
                    nameOf.TryGetValue(older, out string? olderName))
                {
                    otherDesign = olderName;
                }
            }

            // Every row calls back into this dialog on each tick change, so the summary and save
            // state follow the ticks without polling.
            all.Add(new(
                choice,
                usesThis,
                otherDesign,
                countText: words.Plural(
                    BarcodeLabelsDesignsStringKeys.CatProducts,
                    choice.ProductCount),
                usesText: usesThis
                    ? words.Text(
                        BarcodeLabelsDesignsStringKeys.CatUses,
                        ("design", designName))
                    : string.Empty,
                nowUsesText: otherDesign.Length > 0
                    ? words.Text(
                        BarcodeLabelsDesignsStringKeys.CatNowUses,
                        ("design", otherDesign))
                    : string.Empty,
                changed: OnTickChanged));
        }

        // Fills Rows from the full list; with an empty search every category is shown.
        ApplyFilter();
    }

    public event EventHandler<int>? Saved;

    public event EventHandler? CloseRequested;

    /// <summary>The design being assigned.</summary>
    public Guid DesignUid { get; }

    public string DesignName { get; }

    public ObservableCollection<CategoryRowViewModel> Rows { get; }

    public string Search
    {
        get => search;
        set
        {
            // A null search is treated as empty, so clearing the box shows every row again.
            string next = value ?? string.Empty;
            if (string.Equals(search, next, StringComparison.Ordinal))
            {
                return;
            }

            search = next;
            Notify(nameof(Search));
            ApplyFilter();
        }
    }

    public string Banner => banner;

    public bool HasBanner => banner.Length > 0;

    public bool IsSaving => isSaving;

    public bool HasNoCategories => all.Count == 0;

    /// <summary>
    /// Kept apart from HasNoCategories so an empty search result and an empty category list show
    /// different sentences.
    /// </summary>
    public bool HasNoMatch => all.Count > 0 && Rows.Count == 0;

    /// <summary>
    /// Counts only rows whose tick differs from their opening state; ticking a row and unticking it
    /// again leaves nothing to save.
    /// </summary>
    public int ChangeCount => all.Count(Differs);

    public bool CanSave => !isSaving && ChangeCount > 0;

    public string Title => words.Text(
        BarcodeLabelsDesignsStringKeys.CatTitle,
        ("name", DesignName));

    public string SearchPlaceholder => words.Text(BarcodeLabelsDesignsStringKeys.CatSearch);

    public string SearchName => words.Text(BarcodeLabelsDesignsStringKeys.CatSearchName);

    public string SearchClear => words.Text(BarcodeLabelsDesignsStringKeys.CatSearchClear);

    public string KeyFind => words.KeyFind;

    public string Note => words.Text(BarcodeLabelsDesignsStringKeys.CatNote);

    public string NoCategoriesText => words.Text(BarcodeLabelsDesignsStringKeys.CatNone);

    public string NoMatchText => words.Text(BarcodeLabelsDesignsStringKeys.CatNoMatch);

    public string Summary
    {
        get
        {
            // Counts every ticked row, including those hidden by the search, so the summary
            // describes the whole save and not just what is visible.
            int ticked = all.Count(row => row.IsTicked);
            string head = words.Plural(BarcodeLabelsDesignsStringKeys.CatTicked, ticked);

            // With one moving category the summary names it and its current design; with two or
            // more it gives only the count, for example "3 ticked" followed by a plural sentence
            // for 2 moves.
            CategoryRowViewModel[] moving = all.Where(row => row.Moves).ToArray();
            return moving.Length switch
            {
                0 => head,
                1 => DesignsWords.Join([
                    head,
                    words.Text(
                    BarcodeLabelsDesignsStringKeys.CatMoves,
                    ("category", moving[0].Name),
                    ("design", moving[0].OtherDesign))]),
                _ => DesignsWords.Join([
                    head,
                    words.Plural(BarcodeLabelsDesignsStringKeys.CatMovesMany, moving.Length)]),
            };
        }
    }

    public string CancelText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonCancel);

    public string SaveText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonSave);

    public string KeyEscape => words.KeyEscape;

    public string KeyEnter => words.KeyEnter;

    bool Differs(CategoryRowViewModel row) => row.IsTicked != row.UsesThis;

    /// <summary>
    /// Called on every tick change; the three values derive from the full list, so all three are
    /// raised each time.
    /// </summary>
    void OnTickChanged()
    {
        Notify(nameof(Summary));
        Notify(nameof(ChangeCount));
        Notify(nameof(CanSave));
    }

    void ApplyFilter()
    {
        string needle = search.Trim();

        // Rebuilds the visible list from the full list instead of removing rows, so ticks on
        // hidden rows survive any search.
        Rows.Clear();
        foreach (CategoryRowViewModel row in all.Where(row => needle.Length == 0 ||
            row.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)))
        {
            Rows.Add(row);
        }

        Notify(nameof(HasNoMatch));
    }

    // ==================================================================
    // Save
    // ==================================================================

    /// <summary>
    /// Writes the assignment of every changed category, one at a time.
    /// A refusal stops the run and shows why in the banner; categories
    /// already written stay as they are.
    /// </summary>
    /// <returns>
    /// True when every change was written.
    /// </returns>
    public async Task<bool> SaveAsync()
    {
        // Guards against a second save while one is running and against an empty save; both return
        // false without touching the banner.
        if (isSaving || ChangeCount == 0)
        {
            return false;
        }

        isSaving = true;
        Notify(nameof(IsSaving));
        Notify(nameof(CanSave));
        // Clears any earlier refusal before the new run so an old message never sits beside a
        // fresh attempt.
        Say(string.Empty);

        int written = 0;

        try
        {
            // Copied to an array first because each written row still differs afterwards, and the
            // run must see a fixed set even if ticks change during an await.
            foreach (CategoryRowViewModel row in all.Where(Differs).ToArray())
            {
                // An unticked row is saved with an empty uid, which is how a category is taken off
                // this design.
                Guid design = row.IsTicked ? DesignUid : Guid.Empty;

                // ConfigureAwait(true) resumes on the calling context, so the banner and
                // notifications after each write are raised on the UI thread.
                GuardedOutcome<LabelDesignOutcome> outcome = await services.Assign(new(
                    row.Choice.Uid,
                    design))
                    .ConfigureAwait(true);

                // A guard refusal and a design refusal are told apart so each gets its own
                // sentence; either one stops the run, leaving earlier writes in place.
                if (outcome.Verdict is not GuardVerdict.Executed)
                {
                    Say(DesignsRefusals.Of(words, outcome.Verdict));
                    return false;
                }

                if (outcome.Result.Verdict is not LabelDesignVerdict.Saved)
                {
                    Say(DesignsRefusals.OfDesign(words, outcome.Result, DesignName));
                    return false;
                }

                written++;
            }

            // Saved fires only when every change was written and carries how many were written.
            Saved?.Invoke(this, written);
            return true;
        }
        finally
        {
            // Runs on success, refusal or exception, so the dialog can always be saved again
            // afterwards.
            isSaving = false;
            Notify(nameof(IsSaving));
            Notify(nameof(CanSave));
        }
    }

    public void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    void Say(string sentence)
    {
        banner = sentence;
        Notify(nameof(Banner));
        Notify(nameof(HasBanner));
    }

    protected override void Resolve()
    {
    }
}
