using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Invoicing;

/// <summary>
/// A choosable invoice look: the setting's stored token, its name and the short line that sets it apart.
/// </summary>
[EditionFeature(Feature.InvoiceDesign)]
public sealed record InvoiceDesignChoiceViewModel(string Token, string Name, string Line);

/// <summary>The remembered choice on invoice <i>design</i>: which layout an invoice prints in, and whether the logo comes with it.</summary>
[EditionFeature(Feature.InvoiceDesign)]
public sealed class InvoiceDesignPageViewModel : InvoicePageViewModel
{
    /// <summary>The setting ids this page owns.</summary>
    public static IReadOnlyList<string> OwnedSettings => InvoiceDesignTokens.OwnedSettingIds;

    private static readonly SettingSpec DesignSpec = new(
        SettingsCatalog.InvoiceDesign.Id,
        SetupInvoiceStringKeys.DesignLabel,
        SetupInvoiceStringKeys.DesignExplanation,
        null,
        SetupInvoiceStringKeys.DesignSynonyms,
        PermissionKey.For("settings.receipt"),
        Feature.InvoiceDesign,
        false);
    private static readonly SettingSpec LogoSpec = new(
        SettingsCatalog.InvoiceShowLogo.Id,
        SetupInvoiceStringKeys.LogoLabel,
        SetupInvoiceStringKeys.LogoExplanation,
        null,
        SetupInvoiceStringKeys.LogoSynonyms,
        PermissionKey.For("settings.receipt"),
        Feature.InvoiceDesign,
        false);

    /// <summary>One spec per customisable setting, in the order the settings view renders them.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } = [DesignSpec, LogoSpec, FolderSpec];

    private string savedDesign;
    private bool savedShowLogo;
    private string design;
    private bool showLogo;
    private InvoiceDesignChoiceViewModel? selectedDesign;
    private bool comparing;
    private int compareGeneration;
    private byte[]? compareStandard, compareCompact;

    /// <summary>
    /// The design page: the saved design and logo choice are read from the settings in force for
    /// this scope, and the design chooser and the logo toggle become the page's rows.
    /// </summary>
    /// <param name="preview">Draws the preview for a design (compact or not) and a logo choice.</param>
    /// <param name="returnTo">May be null for a host without the Setup navigation.</param>
    /// <param name="folder">Where invoices are saved when no folder is set.</param>
    public InvoiceDesignPageViewModel(
        ILocaliser localiser,
        ISettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        Func<UserActor?> actor,
        Func<bool> hasLogo,
        Func<bool, bool, InvoicePreview?> preview,
        Func<bool, bool, Task<TalroVia.Presentation.Sales.CompletionDocumentResult>> openSample,
        SetupNavigator? returnTo = null,
        string folder = "")
        : base(localiser, SetupNavStringKeys.MenuInvoiceDesign, settings, administration, context, actor,
            hasLogo, preview, openSample, returnTo, folder)
    {
        Designs = [];
        savedDesign = design = settings.Effective(SettingsCatalog.InvoiceDesign, in context).Value;
        savedShowLogo = showLogo = settings.Effective(SettingsCatalog.InvoiceShowLogo, in context).Value;
        DesignRow = RegisterSetting(DesignSpec, DesignDirty, DesignNotDefault, ResetDesign);
        LogoRow = RegisterSetting(LogoSpec, LogoDirty, LogoNotDefault, ResetLogo);
        // Runs last, after the rows and choices exist, since it calls the overridden Resolve.
        Initialise();
    }

    /// <summary>The row of the design chooser.</summary>
    public SettingRowViewModel DesignRow { get; }

    /// <summary>The row of the logo toggle.</summary>
    public SettingRowViewModel LogoRow { get; }

    /// <summary>The one chooser: standard first, then compact.</summary>
    public ObservableCollection<InvoiceDesignChoiceViewModel> Designs { get; }

    /// <summary>The chosen design; picking another reselects it, so the two never disagree.</summary>
    public InvoiceDesignChoiceViewModel? SelectedDesign
    {
        get => selectedDesign;
        // Null from the view, for instance while the list is being rebuilt, is ignored so the
        // chosen design is never cleared.
        set { if (value is not null && !Equals(selectedDesign, value)) SelectDesign(value.Token); }
    }

    /// <summary>Whether the logo comes with the invoice — alongside either design.</summary>
    public bool ShowLogo { get => showLogo; set => LogoTicked = value; }

    /// <inheritdoc />
    public override bool LogoTicked { get => showLogo; set { if (showLogo == value) return; showLogo = value; Notify(nameof(ShowLogo)); ChoiceChanged(); } }

    /// <inheritdoc />
    public override bool LogoChanged => LogoRow.IsDirty;

    /// <inheritdoc />
    public override bool CanChooseLogo => true;

    /// <inheritdoc />
    public override bool ShowCompare => comparing;

    #region The captions the view shows
    /// <summary>The "invoice design" chooser's caption.</summary>
    public string DesignListName { get; private set; } = "";
    /// <summary>The chooser's note.</summary>
    public string DesignNote { get; private set; } = "";
    /// <summary>The link of the view pair — opens both layouts side by side before choosing.</summary>
    public string CompareLinkText { get; private set; } = "";
    /// <summary>The pair view's heading.</summary>
    public string CompareHeading { get; private set; } = "";
    /// <summary>The pair view's button back to the one view.</summary>
    public string CompareBackText { get; private set; } = "";
    /// <summary>The caption under the pair view's button for the layout already chosen.</summary>
    public string CompareChosenText { get; private set; } = "";
    /// <summary>The pair view's note.</summary>
    public string CompareNote { get; private set; } = "";
    /// <summary>The standard design's name.</summary>
    public string StandardName { get; private set; } = "";
    /// <summary>The compact design's name.</summary>
    public string CompactName { get; private set; } = "";
    /// <summary>The standard design's one-line description in the choice.</summary>
    public string StandardLine { get; private set; } = "";
    /// <summary>The compact design's one-line description in the choice.</summary>
    public string CompactLine { get; private set; } = "";
    #endregion

    /// <summary>Whether the standard design is the chosen one.</summary>
    public bool StandardChosen => !CompactNow;

    /// <summary>Whether the compact design is the chosen one.</summary>
    public bool CompactChosen => CompactNow;

    /// <summary>
    /// The standard invoice as drawn for the compare view, beside <see cref="CompareCompactJpeg"/>.
    /// Null until drawn or where the layout fails to draw.
    /// </summary>
    public byte[]? CompareStandardJpeg => compareStandard;

    /// <summary>
    /// The compact invoice as drawn for the compare view, beside <see cref="CompareStandardJpeg"/>.
    /// Null until drawn or where the layout fails to draw.
    /// </summary>
    public byte[]? CompareCompactJpeg => compareCompact;

    /// <inheritdoc />
    protected override bool CompactNow => string.Equals(design, InvoiceDesignTokens.Compact, StringComparison.Ordinal);

    /// <inheritdoc />
    protected override bool LogoNow => showLogo;

    /// <inheritdoc />
    protected override string DesignNameNow => selectedDesign?.Name ?? string.Empty;

    #region The choosing page's own two pictures
    /// <summary>
    /// Opens or closes the compare view; on opening, both designs are drawn side by side.
    /// </summary>
    public void ToggleCompare()
    {
        comparing = !comparing;
        CompareChanged();
        // The draw is started without awaiting; its result arrives later through property
        // notifications, guarded by the generation check.
        if (comparing) DrawBothAsync();
    }

    /// <summary>Chooses a design from the compare view itself — the dealer should not have to leave it to do so.</summary>
    public void ChooseFromCompare(bool compact)
    {
        SelectDesign(compact ? InvoiceDesignTokens.Compact : InvoiceDesignTokens.Standard);
        // Choosing closes the compare view only if it is open, since ToggleCompare would otherwise
        // reopen it and start a fresh draw.
        if (comparing) ToggleCompare();
    }

    /// <summary>Draws both layouts at once and shows them side by side.</summary>
    private async Task DrawBothAsync()
    {
        int mine = ++compareGeneration;
        // The logo flag is read once before the draws start, so both pictures share one logo
        // setting even if the toggle changes while they render.
        bool logo = showLogo;
        // Both layouts render concurrently and the pair keeps argument order: index 0 is standard,
        // index 1 is compact. A layout that fails to draw yields null, and its picture stays null
        // rather than keeping the old one.
        InvoicePreview?[] pair = await Task.WhenAll(DrawOffThreadAsync(false, logo), DrawOffThreadAsync(true, logo))
            .ConfigureAwait(true); // back on the render thread to touch the view
        // Each draw takes a generation number before awaiting; only the latest may publish, so a
        // slow earlier draw finishing after a newer one cannot overwrite its pictures. Toggling
        // open twice quickly gives generations 1 and 2, and only 2 lands.
        if (mine != compareGeneration) return; // a newer draw superseded this one
        compareStandard = pair[0]?.Jpeg;
        compareCompact = pair[1]?.Jpeg;
        Notify(nameof(CompareStandardJpeg));
        Notify(nameof(CompareCompactJpeg));
    }
    #endregion

    #region The choices' write-back target and reset
    /// <inheritdoc />
    protected override IEnumerable<PendingWrite> ChoiceWrites()
    {
        // The values are captured now so each write's completion marks exactly what was written as
        // saved, not whatever the user picked while the write was pending.
        string chosenDesign = design;
        bool chosenLogo = showLogo;
        return
        [
            new PendingWrite(DesignRow, SettingsCatalog.InvoiceDesign.Id,
                SettingValue.FromText(chosenDesign), () => savedDesign = chosenDesign),
            new PendingWrite(LogoRow, SettingsCatalog.InvoiceShowLogo.Id,
                SettingValue.FromFlag(chosenLogo), () => savedShowLogo = chosenLogo),
        ];
    }

    /// <inheritdoc />
    protected override void DiscardChoices()
    {
        // Discarding bypasses SelectDesign and LogoTicked on purpose: those raise ChoiceChanged,
        // which would treat restoring the saved values as a fresh edit.
        design = savedDesign;
        showLogo = savedShowLogo;
        // May be null if the saved token matches neither design; the chooser then shows nothing
        // selected.
        selectedDesign = Designs.FirstOrDefault(d => string.Equals(d.Token, design, StringComparison.Ordinal));
        Notify(nameof(SelectedDesign));
        Notify(nameof(ShowLogo));
        NotifyChosen();
    }
    #endregion

    #region Localisation
    /// <inheritdoc />
    protected override void Resolve()
    {
        base.Resolve();
        DesignListName = Localiser.Text(SetupInvoiceStringKeys.DesignName);
        DesignNote = Localiser.Text(SetupInvoiceStringKeys.DesignNote);
        CompareLinkText = Localiser.Text(SetupInvoiceStringKeys.CompareLink);
        CompareHeading = Localiser.Text(SetupInvoiceStringKeys.CompareHeading);
        CompareBackText = Localiser.Text(SetupInvoiceStringKeys.CompareBack);
        CompareChosenText = Localiser.Text(SetupInvoiceStringKeys.CompareChosen);
        CompareNote = Localiser.Text(SetupInvoiceStringKeys.CompareNote);
        StandardName = Localiser.Text(SetupInvoiceStringKeys.StandardName);
        CompactName = Localiser.Text(SetupInvoiceStringKeys.CompactName);
        StandardLine = Localiser.Text(SetupInvoiceStringKeys.StandardLine);
        CompactLine = Localiser.Text(SetupInvoiceStringKeys.CompactLine);

        // Localised names live in the choice records, so a language change rebuilds both; the
        // selection is then re-pointed at the new record for the current token, falling back to
        // standard.
        Designs.Clear();
        Designs.Add(new InvoiceDesignChoiceViewModel(InvoiceDesignTokens.Standard, StandardName, StandardLine));
        Designs.Add(new InvoiceDesignChoiceViewModel(InvoiceDesignTokens.Compact, CompactName, CompactLine));
        // Runs from the constructor before any saved value is known, so at first this resolves
        // against the catalogue default.
        selectedDesign = Designs.FirstOrDefault(d => string.Equals(d.Token, design, StringComparison.Ordinal)) ?? Designs[0];
    }
    #endregion

    #region Choosing
    private void SelectDesign(string token)
    {
        InvoiceDesignChoiceViewModel? choice = Designs.FirstOrDefault(candidate => string.Equals(candidate.Token, token, StringComparison.Ordinal));
        // Unknown tokens and re-picking the current design are ignored, so no change notification
        // or dirty state arises from a no-op.
        if (choice is null || string.Equals(token, design, StringComparison.Ordinal)) return;
        design = token;
        selectedDesign = choice;
        Notify(nameof(SelectedDesign));
        NotifyChosen();
        ChoiceChanged();
    }

    private void NotifyChosen()
    {
        Notify(nameof(StandardChosen));
        Notify(nameof(CompactChosen));
    }
    #endregion

    #region Dirty and default checks
    private bool DesignDirty() => !string.Equals(design, savedDesign, StringComparison.Ordinal);

    private bool DesignNotDefault() => !string.Equals(design, SettingsCatalog.InvoiceDesign.Default, StringComparison.Ordinal);

    /// <summary>
    /// Goes through SelectDesign so the reset is announced and counted as a change like any user
    /// pick.
    /// </summary>
    private void ResetDesign() => SelectDesign(SettingsCatalog.InvoiceDesign.Default);

    private bool LogoDirty() => showLogo != savedShowLogo;

    private bool LogoNotDefault() => showLogo != SettingsCatalog.InvoiceShowLogo.Default;

    private void ResetLogo() => LogoTicked = SettingsCatalog.InvoiceShowLogo.Default;
    #endregion
}
