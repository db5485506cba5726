using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// "A4 invoice" under Invoices: the section that shows the single A4 invoice
/// design as a selected tile.
/// </summary>
[EditionFeature(Feature.LaserA4Invoice)]
public sealed partial class A4InvoiceDesignSection : UserControl
{
    /// <summary>
    /// Hosts build the section with its page model; the parameterless constructor still loads the
    /// markup.
    /// </summary>
    public A4InvoiceDesignSection(A4InvoicePageViewModel viewModel) : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // The markup binds compiled against the page model, so any other context leaves the header
        // and tile empty.
        DataContext = viewModel;
    }

    public A4InvoiceDesignSection() => InitializeComponent();
}

/// <summary>
/// The A4 invoice page: one fixed design, no logo or compact choices, and no
/// design writes of its own. Folder, preview and sample behaviour come from
/// <see cref="InvoicePageViewModel"/>.
/// </summary>
[EditionFeature(Feature.LaserA4Invoice)]
public sealed class A4InvoicePageViewModel : InvoicePageViewModel
{
    /// <param name="returnTo">May be null for a host without the Setup navigation.</param>
    /// <param name="openSample">Opens the sample document; invoked on demand.</param>
    public A4InvoicePageViewModel(
        TalroVia.Presentation.Localisation.ILocaliser localiser,
        TalroVia.Application.Settings.ISettingsService settings,
        TalroVia.Application.Settings.SettingsAdministration administration,
        TalroVia.Application.Settings.SettingScopeContext context,
        Func<TalroVia.Application.Security.UserActor> actor,
        Func<bool> hasLogo,
        Func<InvoicePreview> preview,
        Func<Task<TalroVia.Presentation.Sales.CompletionDocumentResult>> openSample,
        SetupNavigator? returnTo = null,
        string folder = "")
            : base(
                  localiser,
                  TalroVia.Presentation.Localisation.SetupInvoiceBasicStringKeys.RowLabel,
                  settings, administration, context, actor,
                  hasLogo,
                  // The design has no logo or size choice, so both flags are ignored.
                  (_, _) => (preview ?? throw new ArgumentNullException(nameof(preview)))(),
                  (_, _) => (openSample ?? throw new ArgumentNullException(nameof(openSample)))(),
                  returnTo,
                  folder)
    {
        // Non-empty texts arrive only in Resolve; these placeholders keep the properties non-null
        // before it runs.
        DesignName = DesignLine = string.Empty;
        DesignCaption = string.Empty;
        // Runs last, after the properties are set, since initialising may call the overridden
        // Resolve.
        Initialise();
    }

    /// <summary>The section header.</summary>
    public string DesignCaption { get; private set; }

    /// <summary>The design tile's title.</summary>
    public string DesignName { get; private set; }

    /// <summary>The design tile's description line.</summary>
    public string DesignLine { get; private set; }

    /// <summary>No logo choice: the letterhead is always printed.</summary>
    public override bool CanChooseLogo => false;

    /// <summary>Frozen: no compact axis.</summary>
    protected override bool CompactNow => false;

    /// <summary>Frozen: the letterhead always.</summary>
    protected override bool LogoNow => true;

    /// <summary>
    /// The name reported as the current design is the localised tile title, so it follows the
    /// display language rather than a stored choice.
    /// </summary>
    protected override string DesignNameNow => DesignName;

    /// <summary>This page writes no design choices of its own.</summary>
    protected override IEnumerable<PendingWrite> ChoiceWrites() => Array.Empty<PendingWrite>();

    /// <summary>No choices owned here.</summary>
    protected override void DiscardChoices() { }

    /// <summary>
    /// The base resolves its own texts first; the three design texts are then read through the same
    /// localiser, so a language change refreshes them together.
    /// </summary>
    protected override void Resolve()
    {
        // Skipping this call would leave the inherited folder and preview texts unresolved.
        base.Resolve();
        DesignCaption = Localiser.Text(SetupInvoiceBasicStringKeys.DesignCaption);
        DesignName = Localiser.Text(SetupInvoiceStringKeys.StandardName);
        DesignLine = Localiser.Text(SetupInvoiceBasicStringKeys.DesignLine);
    }

    /// <summary>
    /// The settings this page edits: only the inherited folder setting.
    /// </summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } = [FolderSpec];
}
