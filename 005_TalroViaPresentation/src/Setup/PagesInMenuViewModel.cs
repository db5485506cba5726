using System.Collections.ObjectModel;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Setup;

/// <summary>The work pages the menu offers for the shop's industry - one
/// check a page, in menu order, held against the saved hidden-pages
/// setting and applied on its own.</summary>
public sealed partial class PagesInMenuViewModel
{
    private readonly ILocaliser localiser;
    private readonly SettingsService settings;
    private readonly SettingsAdministration administration;
    private readonly Func<UserActor?> actor;
    private readonly SettingScopeContext scope;
    private IReadOnlySet<string> savedHidden =
        new HashSet<string>(StringComparer.Ordinal);

    public PagesInMenuViewModel(
        ILocaliser localiser,
        SettingsService settings,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SettingScopeContext scope)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);

        this.localiser = localiser;
        this.settings = settings;
        this.administration = administration;
        this.actor = actor;
        this.scope = scope;

        var offered = new List<PageInMenuChoice>();

        // Choices keep the order HiddenPages.Offered gives, which is the order the page shows and
        // the order CurrentText lists hidden codes.
        offered.AddRange(HiddenPages.Offered().Select(page => NewChoice(page.Item1, page.Item2)));

        Choices = new ReadOnlyCollection<PageInMenuChoice>(offered);
        // Fills savedHidden and the checks before the first read of IsPending.
        Reload();
    }

    /// <summary>Raised when a check was ticked or all were put back.</summary>
    public event EventHandler? Edited;

    /// <summary>The work pages the page offers, in the shipped menu's
    /// order - one check each.</summary>
    public IReadOnlyList<PageInMenuChoice> Choices { get; }

    /// <summary>True when the page offers a row at all.</summary>
    public bool HasChoices => Choices.Count > 0;

    /// <summary>True when a check differs from the loaded value.</summary>
    public bool IsPending => !string.Equals(CurrentText(), SavedText(), StringComparison.Ordinal);

    /// <summary>True when the text a save would write is nonempty - some
    /// page is hidden.</summary>
    public bool DiffersFromShipped => CurrentText().Length > 0;

    /// <summary>Checks every page back and raises <see cref="Edited"/>.</summary>
    public void ResetToShipped()
    {
        foreach (var choice in Choices)
        {
            choice.Put(shown: true);
        }

        // Put does not call the edit callback, so the reset raises Edited once here, not once per
        // row.
        Edited?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>Puts every check back to what was loaded - every change
    /// notifies, whatever moved.</summary>
    public void Discard()
    {
        PutSaved();
    }

    /// <summary>Writes the pending set and returns what was written and
    /// what failed, with the guard's verdict flags; nothing pending writes
    /// nothing.</summary>
    public async Task<(int Written, int Failed, bool RestartDeclined, bool Lacked)> ApplyAsync(
        CancellationToken cancellationToken = default)
    {
        // Pending is a text comparison, so ticks that end where they started write nothing.
        if (!IsPending)
        {
            return (0, 0, false, false);
        }

        // With no user to act as, nothing is written; the result counts one failure and sets the
        // restart-declined flag.
        var assembled = actor();
        if (assembled is null)
        {
            return (0, 1, true, false);
        }

        var text = CurrentText();
        var outcome = await administration.ChangeAsync(
            assembled,
            new SettingChange(
                SettingsCatalog.NavigationHiddenPages.Id,
                SettingScope.Business,
                Guid.Empty,
                SettingValue.FromText(text),
                true),
            cancellationToken);

        // Any guard verdict other than Executed counts as one failure; an approval left unanswered
        // reads as a declined restart and a refused permission as lacked.
        if (outcome.Verdict is not GuardVerdict.Executed)
        {
            return (0, 1, outcome.Verdict is GuardVerdict.ApprovalRequired, outcome.Verdict is GuardVerdict.PermissionDenied);
        }

        // Only Applied or NoChange updates savedHidden, so after a rejected change the page stays
        // pending against the old value.
        if (outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
        {
            savedHidden = BusinessTypePages.Parse(text);
            return (1, 0, false, false);
        }

        return (0, 1, false, false);
    }

    /// <summary>Reads the hidden pages from the store and puts every check back to it.</summary>
    public void Reload()
    {
        savedHidden = BusinessTypePages.Parse(settings.Effective(SettingsCatalog.NavigationHiddenPages, scope).Value);
        PutSaved();
    }

    /// <summary>One row for an offered page, shown in the menu until the saved set hides it.</summary>
    private PageInMenuChoice NewChoice(string code, NavigationDestination destination) => new(
        code,
        localiser.Text(NavigationGenerator.LabelFor(destination)),
        string.Empty,
        isShown: true,
        OnChoiceEdited);

    private void PutSaved()
    {
        foreach (var choice in Choices)
        {
            choice.Put(shown: !savedHidden.Contains(choice.Code));
        }
    }

    /// <summary>The held codes against the checks in their present order -
    /// what a save writes, and what <see cref="IsPending"/> compares with
    /// the loaded text.</summary>
    private string CurrentText()
    {
        // Saved codes the page does not offer are kept first, so a save never drops a hidden page
        // this list cannot show. For example, saved {x, a} with offered a, b and b unticked gives
        // x then b.
        var offered = new HashSet<string>(Choices.Select(choice => choice.Code), StringComparer.Ordinal);

        return BusinessTypePages.Format(
            savedHidden
                .Where(code => !offered.Contains(code))
                .Concat(Choices.Where(choice => !choice.IsShown).Select(choice => choice.Code)));
    }

    private string SavedText()
    {
        return BusinessTypePages.Format(savedHidden);
    }

    private void OnChoiceEdited()
    {
        Edited?.Invoke(this, EventArgs.Empty);
    }
}
