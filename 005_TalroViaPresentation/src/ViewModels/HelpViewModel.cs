using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The floating HELP screen: SUPPORT and ABOUT command centres.</summary>
public sealed class HelpViewModel : LocalisedViewModel, IKeyboardScreen
{
    /// <summary>Selected tab constants matching the view XAML.</summary>
    public const int SupportTabIndex = 0;
    public const int AboutTabIndex = 1;

    private readonly ILocaliser localiser;
    private int selectedTab;
    private bool reading;

    public HelpViewModel(
        SupportViewModel support,
        AboutViewModel about,
        UpdateViewModel update,
        ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(support);
        ArgumentNullException.ThrowIfNull(about);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(localiser);

        Support = support;
        About = about;
        Update = update;
        this.localiser = localiser;

        // Plain screen (no commands of its own).
        PageKeys = new PageKeys(localiser, null);

        // Empty until Resolve runs just below, so the properties are never null even before the
        // localiser has answered.
        Title = string.Empty;
        TabSupport = string.Empty;
        TabAbout = string.Empty;

        // Called last, after Support, About and Update are assigned, because Resolve refreshes all
        // three.
        Resolve();
    }

    /// <summary>The keyboard surface for the screen.</summary>
    public PageKeys PageKeys { get; }

    public SupportViewModel Support { get; }
    public UpdateViewModel Update { get; }
    public AboutViewModel About { get; }

    public string Title { get; private set; }
    public string TabSupport { get; private set; }
    public string TabAbout { get; private set; }

    /// <summary>Currently selected tab index (0 = Support, 1 = About).</summary>
    public int SelectedTab
    {
        get => selectedTab;
        set
        {
            // Setting the same tab again raises nothing, so a binding that writes back its own
            // value does not loop.
            if (selectedTab == value)
            {
                return;
            }
            selectedTab = value;
            Notify(nameof(SelectedTab));
        }
    }

    /// <summary>Programmatic jump to the ABOUT tab.</summary>
    public void ShowAbout()
    {
        SelectedTab = AboutTabIndex;
    }

    /// <summary>Programmatic jump to the SUPPORT tab.</summary>
    public void ShowSupport()
    {
        SelectedTab = SupportTabIndex;
    }

    /// <summary>
    /// Loads the ABOUT tab's facts; a call while a load is running does nothing.
    /// </summary>
    public async Task LoadFactsAsync()
    {
        if (reading)
        {
            return;
        }

        // The flag is set before the await, so a second call made while the load is suspended sees
        // it and returns.
        reading = true;
        try
        {
            await About.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            // Cleared in finally so a failed or thrown load does not leave the tab unable to load
            // again.
            reading = false;
        }
    }

    /// <summary>Populate all localised text and nested tab labels.</summary>
    protected override void Resolve()
    {
        Title = localiser.Text(HelpStringKeys.Title);
        TabSupport = localiser.Text(HelpStringKeys.TabSupport);
        TabAbout = localiser.Text(HelpStringKeys.TabAbout);

        // The nested tabs' text is refreshed with this screen's, so a language change reaches
        // every tab at once.
        Support.Refresh();
        About.Refresh();
        Update.Refresh();
    }
}
