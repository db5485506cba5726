using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Dashboard: the headline cards, the trend and the shelf counts, in the owner's saved layout.</summary>
/// <remarks>
/// Each card can open the report it summarises. That goes through the <see cref="Open"/> bridge
/// and the shell's navigator, so the Dashboard never names another workspace.
///
/// The page reads one saved layout (<see cref="DashboardLayoutService"/>): the owner can reorder
/// the widgets and switch some of them off, and the cards and sections follow the layout's order.
///
/// The aggregates run off the UI thread and every widget appears on its own as its figure arrives.
/// </remarks>
[EditionFeature(Feature.Dashboard)]
public sealed partial class DashboardViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle
{
    private readonly DashboardQuery dashboard;
    private readonly DashboardLayoutService layouts;
    private readonly Func<SettingScopeContext> scope;
    private readonly IDataFreshnessSource freshness;
    private readonly ILocationStore locations;
    private readonly IRegisterStore registers;
    private readonly IUserStore users;
    private readonly IPermissionSet permissions;
    private readonly IProductPicking? productPicking;
    private readonly Guid branchUid;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> firstDayOfWeek;
    private readonly Func<DateTimeOffset> now;
    private readonly Currency currency;
    private readonly Func<ReportIntent, bool>? navigate;

    private IReadOnlyList<Location> shopLocations = [];
    private IReadOnlyList<Register> shopRegisters = [];
    private IReadOnlyList<User> shopUsers = [];
    private bool referenceLoaded;
    private bool referenceStale;
    private DataFreshness? measuredFreshness;
    /// <summary>
    /// Each widget's latest update, kept across refreshes so a reload can leave the old figure up
    /// until the new one arrives. Rendering reads only this map and the pending set.
    /// </summary>
    private readonly Dictionary<DashboardWidget, DashboardWidgetUpdate> arrived = new();
    /// <summary>
    /// Widgets still owed a result by the current refresh. IsLoading is true while this set is
    /// non-empty, and a widget in it renders as a skeleton.
    /// </summary>
    private readonly HashSet<DashboardWidget> pending = [];
    private readonly List<DashboardCardViewModel> cards = [];
    private readonly List<DashboardSectionViewModel> sectionRows = [];
    private readonly List<DashboardTrendRowViewModel> trendRows = [];
    private readonly List<double> trendValues = [];
    /// <summary>
    /// The current refresh's token source. A new refresh cancels it, and so does OnHidden, so a
    /// superseded stream cannot write its late figures over the newer ones.
    /// </summary>
    private CancellationTokenSource? inFlight;
    /// <summary>
    /// The filter the figures on screen were computed for. Card intents copy it, so an opened
    /// report uses the scope that was shown and not the live pickers.
    /// </summary>
    private ReportFilter applied;
    private DashboardLayout layout;
    /// <summary>
    /// The arrange editor's draft order and hidden set. They are filled when the editor opens and
    /// apply to layout only through SaveArrangeAsync.
    /// </summary>
    private readonly List<DashboardWidget> workingOrder = [];
    private readonly HashSet<DashboardWidget> workingHidden = [];
    private ProductPick? selectedProduct;

    private const string Separator = " · ";

    /// <summary>
    /// Every widget a refresh asks for, whatever the layout says. Hidden widgets still load so they
    /// can be offered in the arrange editor.
    /// </summary>
    private static readonly DashboardWidget[] Widgets =
    [
        DashboardWidget.Cash,
        DashboardWidget.StockValue,
        DashboardWidget.Receivables,
        DashboardWidget.TodaysProfit,
        DashboardWidget.TodaysSales,
        DashboardWidget.Shelves,
        DashboardWidget.SalesTrend,
    ];

    /// <summary>
    /// Today, the first day of the week, the clock and the current actor are passed as functions,
    /// so each refresh reads fresh values and not ones captured at construction.
    /// </summary>
    public DashboardViewModel(
        DashboardQuery dashboard,
        DashboardLayoutService layouts,
        Func<SettingScopeContext> scope,
        IDataFreshnessSource freshness,
        ILocationStore locations,
        IRegisterStore registers,
        IUserStore users,
        IPermissionSet permissions,
        IProductPicking? productPicking,
        Guid branchUid,
        Func<UserActor?> actor,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        Func<DateTimeOffset> now,
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        Func<ReportIntent, bool>? navigate = null)
    {
        this.dashboard = dashboard ?? throw new ArgumentNullException(nameof(dashboard));
        this.layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
        this.freshness = freshness ?? throw new ArgumentNullException(nameof(freshness));
        this.locations = locations ?? throw new ArgumentNullException(nameof(locations));
        this.registers = registers ?? throw new ArgumentNullException(nameof(registers));
        this.users = users ?? throw new ArgumentNullException(nameof(users));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        this.productPicking = productPicking;
        this.branchUid = branchUid;
        this.actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.today = today ?? throw new ArgumentNullException(nameof(today));
        this.firstDayOfWeek = firstDayOfWeek ?? throw new ArgumentNullException(nameof(firstDayOfWeek));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
        // Localiser is assigned here even though the base constructor also takes it. This class
        // renders its strings through this property.
        Localiser = localiser;
        PageKeys = new PageKeys(localiser, "dashboard", TalroVia.Application.Sales.SalesCommand.DashboardArrange);
        Formatter = formatter;
        ProductWords = new ProductPickerWords(localiser, formatter);
        this.currency = currency;
        this.navigate = navigate;
        // The words, the period choices and the empty cards are there before the first refresh.
        layout = layouts.Read(scope());
        Resolve();
    }

    /// <summary>Raised while the view body is being rebuilt so dimension pickers do not refresh.</summary>
    public bool IsRepopulating { get; private set; }

    /// <summary>
    /// The page's one key: arranging the dashboard.
    /// </summary>
    public PageKeys PageKeys { get; }

    public string Title { get; private set; } = string.Empty;

    public string Intro { get; private set; } = string.Empty;

    public ObservableCollection<DashboardPresetChoiceViewModel> Presets { get; } = [];

    /// <summary>The period list sets this, so choosing "Choose dates" shows the From and To pickers.</summary>
    public DashboardPresetChoiceViewModel Preset
    {
        get;
        set
        {
            field = value;
            Notify(nameof(IsCustomRange));
        }
    }

    public ObservableCollection<DashboardCardViewModel> Headline { get; } = [];

    public ObservableCollection<DashboardSectionViewModel> Sections { get; } = [];

    public string TrendHeading { get; private set; } = string.Empty;

    public string TrendDayHeading { get; private set; } = string.Empty;

    public string TrendTakingsHeading { get; private set; } = string.Empty;

    public ObservableCollection<DashboardTrendRowViewModel> Trend { get; } = [];

    public ObservableCollection<double> TrendValues { get; } = [];

    /// <summary>
    /// These flags are computed, so they only reach the view when AnnounceFigures raises them after
    /// each render.
    /// </summary>
    public bool HasTrend => Trend.Count > 0;

    public bool HasShelves => Sections.Any(section => section is DashboardShelvesSectionViewModel && section.HasContent);

    public string ShelvesHeading { get; private set; } = string.Empty;

    public string ShelvesLow { get; private set; } = string.Empty;

    public string ShelvesOut { get; private set; } = string.Empty;

    public string ShelvesCaveat { get; private set; } = string.Empty;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>
    /// True while any widget is still owed a result.
    /// </summary>
    public bool IsLoading => pending.Count > 0;

    public string? AppliedFilters { get; private set; }

    public string? Provenance { get; private set; }

    public string? NothingPermittedNotice { get; private set; }

    /// <summary>Whether the nothing-permitted notice stands instead of the cards.</summary>
    public bool HasNothing { get; private set; }
}
