using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>One row in the settings search results.</summary>
public sealed class SettingsSearchResultViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private bool isSelected;

    /// <summary>
    /// The rule flag is fixed at creation and not recomputed by Resolve.
    /// </summary>
    public SettingsSearchResultViewModel(ILocaliser localiser, SettingsSearchHit hit, bool hasRuleAbove)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(hit);
        this.localiser = localiser;
        Hit = hit;
        HasRuleAbove = hasRuleAbove;
        Label = hit.Label;
        // Placeholders keep these non-null until Resolve fills them below.
        Explanation = string.Empty;
        Where = string.Empty;
        AutomationName = string.Empty;
        Resolve();
    }

    public SettingsSearchHit Hit { get; }

    public bool HasRuleAbove { get; }

    public string Label { get; private set; }

    /// <summary>The hit's localised explanation, or empty when it has none.</summary>
    public string Explanation { get; private set; }

    /// <summary>Whether <see cref="Explanation"/> holds any text.</summary>
    public bool HasExplanation => Explanation.Length > 0;

    /// <summary>The page title, or "page · tab" once a hit sits on a tabbed page.</summary>
    public string Where { get; private set; }

    /// <summary>The row's accessible name: label and location.</summary>
    public string AutomationName { get; private set; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Unchanged values raise no change notification.
            if (isSelected == value) return;
            isSelected = value;
            Notify(nameof(IsSelected));
        }
    }

    protected override void Resolve()
    {
        Label = Hit.Label;
        Explanation = Hit.Entry.Explanation is { } explanation ? localiser.Text(explanation) : string.Empty;
        var tab = Hit.TabTitle;
        // Without a tab the page title stands alone. Otherwise the WhereTab template combines the
        // page and tab values.
        Where = tab is null ? Hit.PageTitle : localiser.Text(SetupSearchStringKeys.WhereTab, new Dictionary<string, string> { ["page"] = Hit.PageTitle, ["tab"] = tab });
        // This must follow Where, because the accessible name embeds it.
        AutomationName = localiser.Text(SetupSearchStringKeys.ResultName, new Dictionary<string, string> { ["label"] = Label, ["where"] = Where });
    }
}
