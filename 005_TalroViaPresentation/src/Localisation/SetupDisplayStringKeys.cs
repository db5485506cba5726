/*
 * Holds the resource keys for Setup's Screens tab, covering the cards, the settings rows, the
 * monitor list, the layouts, themes and presets, and the sample sale the preview shows. Each field
 * is a ResourceKey created once, when the type initialises, by ResourceKey.For from a dotted path.
 * Every path but the two language-row keys starts with "setup.display.". Settings rows use a fixed
 * label/hint pattern under "setup.display.row.<row>.", and only some rows add a third synonyms
 * key. The class has no methods or mutable state; callers read the fields, and SampleProducts
 * gathers the six sample-product keys in a fixed order.
 */
namespace TalroVia.Presentation.Localisation;

using System.Collections.Generic;

/// <summary>Setup's Screens tab — the picked screens and the preview.</summary>
public static class SetupDisplayStringKeys
{
    /// <summary>Tab title.</summary>
    public static readonly ResourceKey TabTitle = ResourceKey.For("setup.display.tab");

    /// <summary>Card titles.</summary>
    public static readonly ResourceKey CardScreen = ResourceKey.For("setup.display.card.screen");

    /// <summary>
    /// The five card-title keys differ only in the last segment after "setup.display.card.", which
    /// is screen, what, shop, layout or preview.
    /// </summary>
    public static readonly ResourceKey CardWhat = ResourceKey.For("setup.display.card.what");

    /// <summary>
    /// CardShop's key ends in "shop", matching the field name.
    /// </summary>
    public static readonly ResourceKey CardShop = ResourceKey.For("setup.display.card.shop");

    /// <summary>
    /// CardLayout's key ends in "layout", the same word the layout row and the layout names use in
    /// their own paths.
    /// </summary>
    public static readonly ResourceKey CardLayout = ResourceKey.For("setup.display.card.layout");

    /// <summary>
    /// CardPreview shares the word "preview" with the "setup.display.preview." state keys further
    /// down, but it sits under "card." and is a separate entry.
    /// </summary>
    public static readonly ResourceKey CardPreview = ResourceKey.For("setup.display.card.preview");

    /// <summary>The info note.</summary>
    public static readonly ResourceKey InfoNote = ResourceKey.For("setup.display.info");

    /// <summary>Rows.</summary>
    public static readonly ResourceKey RowEnabledLabel = ResourceKey.For("setup.display.row.enabled.label");

    /// <summary>
    /// Each row's hint ends in ".hint" beside its ".label", so adding a row means adding both paths
    /// under the same row segment.
    /// </summary>
    public static readonly ResourceKey RowEnabledHint = ResourceKey.For("setup.display.row.enabled.hint");

    /// <summary>
    /// Twelve rows carry a synonyms key: enabled, monitor, sales_monitor, layout, detail, theme,
    /// scale, logo, shop_name, show_shop_name, logo_image and pole. Every other row has only a
    /// label and a hint.
    /// </summary>
    public static readonly ResourceKey RowEnabledSynonyms = ResourceKey.For("setup.display.row.enabled.synonyms");

    /// <summary>
    /// The monitor row uses the segment "monitor", which is separate from the "sales_monitor" row
    /// below with its own three keys.
    /// </summary>
    public static readonly ResourceKey RowMonitorLabel = ResourceKey.For("setup.display.row.monitor.label");

    public static readonly ResourceKey RowMonitorHint = ResourceKey.For("setup.display.row.monitor.hint");

    public static readonly ResourceKey RowMonitorSynonyms = ResourceKey.For("setup.display.row.monitor.synonyms");

    /// <summary>
    /// Multi-word row names use an underscore in the path, as in "sales_monitor", while the field
    /// uses PascalCase, as in RowSalesMonitorLabel.
    /// </summary>
    public static readonly ResourceKey RowSalesMonitorLabel = ResourceKey.For("setup.display.row.sales_monitor.label");

    public static readonly ResourceKey RowSalesMonitorHint = ResourceKey.For("setup.display.row.sales_monitor.hint");

    public static readonly ResourceKey RowSalesMonitorSynonyms = ResourceKey.For("setup.display.row.sales_monitor.synonyms");

    /// <summary>
    /// The layout row's keys sit under "row.layout.". The layout choices themselves live under
    /// "setup.display.layout." further down.
    /// </summary>
    public static readonly ResourceKey RowLayoutLabel = ResourceKey.For("setup.display.row.layout.label");

    public static readonly ResourceKey RowLayoutHint = ResourceKey.For("setup.display.row.layout.hint");

    public static readonly ResourceKey RowLayoutSynonyms = ResourceKey.For("setup.display.row.layout.synonyms");

    /// <summary>
    /// The detail row is the last of the first run of rows that all carry a synonyms key.
    /// </summary>
    public static readonly ResourceKey RowDetailLabel = ResourceKey.For("setup.display.row.detail.label");

    public static readonly ResourceKey RowDetailHint = ResourceKey.For("setup.display.row.detail.hint");

    public static readonly ResourceKey RowDetailSynonyms = ResourceKey.For("setup.display.row.detail.synonyms");

    /// <summary>
    /// From discounts through customer, each row has only a label and a hint. None of these six
    /// rows has a synonyms key.
    /// </summary>
    public static readonly ResourceKey RowDiscountsLabel = ResourceKey.For("setup.display.row.discounts.label");

    public static readonly ResourceKey RowDiscountsHint = ResourceKey.For("setup.display.row.discounts.hint");

    /// <summary>
    /// The tax row follows the same label/hint pair as discounts.
    /// </summary>
    public static readonly ResourceKey RowTaxLabel = ResourceKey.For("setup.display.row.tax.label");

    public static readonly ResourceKey RowTaxHint = ResourceKey.For("setup.display.row.tax.hint");

    /// <summary>
    /// The unit row's keys end in "unit.label" and "unit.hint".
    /// </summary>
    public static readonly ResourceKey RowUnitLabel = ResourceKey.For("setup.display.row.unit.label");

    public static readonly ResourceKey RowUnitHint = ResourceKey.For("setup.display.row.unit.hint");

    /// <summary>
    /// The savings row has no synonyms key.
    /// </summary>
    public static readonly ResourceKey RowSavingsLabel = ResourceKey.For("setup.display.row.savings.label");

    public static readonly ResourceKey RowSavingsHint = ResourceKey.For("setup.display.row.savings.hint");

    /// <summary>
    /// The count row's path segment is "count".
    /// </summary>
    public static readonly ResourceKey RowCountLabel = ResourceKey.For("setup.display.row.count.label");

    public static readonly ResourceKey RowCountHint = ResourceKey.For("setup.display.row.count.hint");

    /// <summary>
    /// The customer row is a label/hint pair. SampleCustomer under "sample." is a separate key.
    /// </summary>
    public static readonly ResourceKey RowCustomerLabel = ResourceKey.For("setup.display.row.customer.label");

    public static readonly ResourceKey RowCustomerHint = ResourceKey.For("setup.display.row.customer.hint");

    /// <summary>
    /// The theme row carries a synonyms key. Its two choices are ThemeLight and ThemeDark under
    /// "setup.display.theme.".
    /// </summary>
    public static readonly ResourceKey RowThemeLabel = ResourceKey.For("setup.display.row.theme.label");

    public static readonly ResourceKey RowThemeHint = ResourceKey.For("setup.display.row.theme.hint");

    public static readonly ResourceKey RowThemeSynonyms = ResourceKey.For("setup.display.row.theme.synonyms");

    /// <summary>
    /// The scale row has a synonyms key. ScalePercent and ScaleNote go with it but sit under
    /// "setup.display.scale." rather than the row path.
    /// </summary>
    public static readonly ResourceKey RowScaleLabel = ResourceKey.For("setup.display.row.scale.label");

    public static readonly ResourceKey RowScaleHint = ResourceKey.For("setup.display.row.scale.hint");

    public static readonly ResourceKey RowScaleSynonyms = ResourceKey.For("setup.display.row.scale.synonyms");

    /// <summary>The percentage.</summary>
    public static readonly ResourceKey ScalePercent = ResourceKey.For("setup.display.scale.percent");

    /// <summary>A note under the scale row.</summary>
    public static readonly ResourceKey ScaleNote = ResourceKey.For("setup.display.scale.note");

    /// <summary>
    /// The idle row's label and hint. Its size and Urdu rows come later as idle_size, idle_urdu and
    /// idle_urdu_size.
    /// </summary>
    public static readonly ResourceKey RowIdleLabel = ResourceKey.For("setup.display.row.idle.label");

    public static readonly ResourceKey RowIdleHint = ResourceKey.For("setup.display.row.idle.hint");

    /// <summary>
    /// The logo row carries a synonyms key. The logo_size and logo_image rows are separate rows
    /// with their own segments.
    /// </summary>
    public static readonly ResourceKey RowLogoLabel = ResourceKey.For("setup.display.row.logo.label");

    public static readonly ResourceKey RowLogoHint = ResourceKey.For("setup.display.row.logo.hint");

    public static readonly ResourceKey RowLogoSynonyms = ResourceKey.For("setup.display.row.logo.synonyms");

    /// <summary>
    /// The size rows, logo_size and name_size, are their own rows with a label and a hint, not
    /// sub-keys of the logo or shop_name rows.
    /// </summary>
    public static readonly ResourceKey RowLogoSizeLabel = ResourceKey.For("setup.display.row.logo_size.label");

    public static readonly ResourceKey RowLogoSizeHint = ResourceKey.For("setup.display.row.logo_size.hint");

    /// <summary>
    /// The shop_name row has a synonyms key. show_shop_name below is a distinct row with its own
    /// three keys.
    /// </summary>
    public static readonly ResourceKey RowShopNameLabel = ResourceKey.For("setup.display.row.shop_name.label");

    public static readonly ResourceKey RowShopNameHint = ResourceKey.For("setup.display.row.shop_name.hint");

    public static readonly ResourceKey RowShopNameSynonyms = ResourceKey.For("setup.display.row.shop_name.synonyms");

    public static readonly ResourceKey RowNameSizeLabel = ResourceKey.For("setup.display.row.name_size.label");

    public static readonly ResourceKey RowNameSizeHint = ResourceKey.For("setup.display.row.name_size.hint");

    /// <summary>
    /// The Urdu-related rows name_urdu, name_urdu_size and urdu_only each have only a label and a
    /// hint.
    /// </summary>
    public static readonly ResourceKey RowNameUrduLabel = ResourceKey.For("setup.display.row.name_urdu.label");

    public static readonly ResourceKey RowNameUrduHint = ResourceKey.For("setup.display.row.name_urdu.hint");

    public static readonly ResourceKey RowNameUrduSizeLabel = ResourceKey.For("setup.display.row.name_urdu_size.label");

    public static readonly ResourceKey RowNameUrduSizeHint = ResourceKey.For("setup.display.row.name_urdu_size.hint");

    public static readonly ResourceKey RowUrduOnlyLabel = ResourceKey.For("setup.display.row.urdu_only.label");

    public static readonly ResourceKey RowUrduOnlyHint = ResourceKey.For("setup.display.row.urdu_only.hint");

    /// <summary>
    /// show_shop_name and shop_name differ only by the "show_" prefix, so take care not to swap
    /// their keys when editing.
    /// </summary>
    public static readonly ResourceKey RowShowShopNameLabel = ResourceKey.For("setup.display.row.show_shop_name.label");

    public static readonly ResourceKey RowShowShopNameHint = ResourceKey.For("setup.display.row.show_shop_name.hint");

    public static readonly ResourceKey RowShowShopNameSynonyms = ResourceKey.For("setup.display.row.show_shop_name.synonyms");

    /// <summary>
    /// The logo_image row has its own synonyms key. Its non-row strings follow under
    /// "setup.display.logo_image.".
    /// </summary>
    public static readonly ResourceKey RowLogoImageLabel = ResourceKey.For("setup.display.row.logo_image.label");

    public static readonly ResourceKey RowLogoImageHint = ResourceKey.For("setup.display.row.logo_image.hint");

    public static readonly ResourceKey RowLogoImageSynonyms = ResourceKey.For("setup.display.row.logo_image.synonyms");

    /// <summary>
    /// LogoImageNone, LogoImageRemove, LogoImageNote and LogoImageTooLarge sit under
    /// "setup.display.logo_image." and not under "row.logo_image.".
    /// </summary>
    public static readonly ResourceKey LogoImageNone = ResourceKey.For("setup.display.logo_image.none");

    public static readonly ResourceKey LogoImageRemove = ResourceKey.For("setup.display.logo_image.remove");

    public static readonly ResourceKey LogoImageNote = ResourceKey.For("setup.display.logo_image.note");

    public static readonly ResourceKey LogoImageTooLarge = ResourceKey.For("setup.display.logo_image.too_large");

    /// <summary>
    /// idle_size, idle_urdu and idle_urdu_size follow the same key pattern as name_size, name_urdu
    /// and name_urdu_size. Each is a label/hint pair.
    /// </summary>
    public static readonly ResourceKey RowIdleSizeLabel = ResourceKey.For("setup.display.row.idle_size.label");

    public static readonly ResourceKey RowIdleSizeHint = ResourceKey.For("setup.display.row.idle_size.hint");

    public static readonly ResourceKey RowIdleUrduLabel = ResourceKey.For("setup.display.row.idle_urdu.label");

    public static readonly ResourceKey RowIdleUrduHint = ResourceKey.For("setup.display.row.idle_urdu.hint");

    public static readonly ResourceKey RowIdleUrduSizeLabel = ResourceKey.For("setup.display.row.idle_urdu_size.label");

    public static readonly ResourceKey RowIdleUrduSizeHint = ResourceKey.For("setup.display.row.idle_urdu_size.hint");

    /// <summary>The shared language row. The label and its help come from
    /// the hardware's own catalogue entry, so a screen and a pole tell
    /// of the same setting in the same words.</summary>
    public static readonly ResourceKey RowLanguageLabel = ResourceKey.For("setting.hardware.customer_display.language.label");

    /// <summary>The shared language row's help.</summary>
    public static readonly ResourceKey RowLanguageHint = ResourceKey.For("setting.hardware.customer_display.language.explanation");

    /// <summary>
    /// The pole row carries a synonyms key, while pole_host and pole_port below carry only a label
    /// and a hint.
    /// </summary>
    public static readonly ResourceKey RowPoleLabel = ResourceKey.For("setup.display.row.pole.label");

    public static readonly ResourceKey RowPoleHint = ResourceKey.For("setup.display.row.pole.hint");

    public static readonly ResourceKey RowPoleSynonyms = ResourceKey.For("setup.display.row.pole.synonyms");

    public static readonly ResourceKey RowPoleHostLabel = ResourceKey.For("setup.display.row.pole_host.label");

    public static readonly ResourceKey RowPoleHostHint = ResourceKey.For("setup.display.row.pole_host.hint");

    public static readonly ResourceKey RowPolePortLabel = ResourceKey.For("setup.display.row.pole_port.label");

    public static readonly ResourceKey RowPolePortHint = ResourceKey.For("setup.display.row.pole_port.hint");

    /// <summary>
    /// PortInvalid and PoleRestart sit under "setup.display.pole.", outside the row paths.
    /// </summary>
    public static readonly ResourceKey PortInvalid = ResourceKey.For("setup.display.pole.port_invalid");

    public static readonly ResourceKey PoleRestart = ResourceKey.For("setup.display.pole.restart");

    /// <summary>Monitors.</summary>
    public static readonly ResourceKey MonitorsFound = ResourceKey.For("setup.display.monitors.found");

    /// <summary>
    /// ShowTest reads the path "setup.display.monitors.test". The field name and the last segment
    /// differ, so search by the key string when tracing it.
    /// </summary>
    public static readonly ResourceKey ShowTest = ResourceKey.For("setup.display.monitors.test");

    /// <summary>
    /// MonitorName and MonitorNumber are two separate keys under "setup.display.monitors.".
    /// </summary>
    public static readonly ResourceKey MonitorName = ResourceKey.For("setup.display.monitors.name");

    public static readonly ResourceKey MonitorNumber = ResourceKey.For("setup.display.monitors.number");

    /// <summary>Main display.</summary>
    public static readonly ResourceKey MainDisplay = ResourceKey.For("setup.display.monitors.main");

    /// <summary>Sales screen.</summary>
    public static readonly ResourceKey SalesScreen = ResourceKey.For("setup.display.monitors.sales_screen");

    /// <summary>Facing the customer.</summary>
    public static readonly ResourceKey Facing = ResourceKey.For("setup.display.monitors.facing");

    /// <summary>Facing you.</summary>
    public static readonly ResourceKey SalesFacing = ResourceKey.For("setup.display.monitors.sales_facing");

    /// <summary>
    /// NotBoth, NoScreens and OneScreen end in not_both, none and one under
    /// "setup.display.monitors.". Field names and segments differ for the last two.
    /// </summary>
    public static readonly ResourceKey NotBoth = ResourceKey.For("setup.display.monitors.not_both");

    public static readonly ResourceKey NoScreens = ResourceKey.For("setup.display.monitors.none");

    public static readonly ResourceKey OneScreen = ResourceKey.For("setup.display.monitors.one");

    /// <summary>Main screen warning.</summary>
    public static readonly ResourceKey MainScreenWarning = ResourceKey.For("setup.display.main_screen.warning");

    /// <summary>
    /// MainScreenFix shares the "setup.display.main_screen." prefix with the warning, open and
    /// open_failed keys.
    /// </summary>
    public static readonly ResourceKey MainScreenFix = ResourceKey.For("setup.display.main_screen.fix");

    /// <summary>The button that opens the system's own display settings.</summary>
    public static readonly ResourceKey OpenDisplaySettings = ResourceKey.For("setup.display.main_screen.open");

    /// <summary>When the system has no display settings to open.</summary>
    public static readonly ResourceKey OpenDisplaySettingsFailed = ResourceKey.For("setup.display.main_screen.open_failed");

    /// <summary>Presets.</summary>
    public static readonly ResourceKey PresetSimple = ResourceKey.For("setup.display.preset.simple");

    /// <summary>
    /// The four preset keys end in simple, standard, full and custom under "setup.display.preset.".
    /// </summary>
    public static readonly ResourceKey PresetStandard = ResourceKey.For("setup.display.preset.standard");

    public static readonly ResourceKey PresetFull = ResourceKey.For("setup.display.preset.full");

    public static readonly ResourceKey PresetCustom = ResourceKey.For("setup.display.preset.custom");

    /// <summary>
    /// OnEachLine, TotalOnly and Off live under "setup.display.option.", apart from the preset
    /// keys.
    /// </summary>
    public static readonly ResourceKey OnEachLine = ResourceKey.For("setup.display.option.each_line");

    public static readonly ResourceKey TotalOnly = ResourceKey.For("setup.display.option.total_only");

    public static readonly ResourceKey Off = ResourceKey.For("setup.display.option.off");

    /// <summary>Layouts.</summary>
    public static readonly ResourceKey LayoutList = ResourceKey.For("setup.display.layout.list");

    /// <summary>
    /// Each of the four layout keys has a Suits key with the same last segment: list, spotlight,
    /// tiles and split.
    /// </summary>
    public static readonly ResourceKey LayoutSpotlight = ResourceKey.For("setup.display.layout.spotlight");

    public static readonly ResourceKey LayoutTiles = ResourceKey.For("setup.display.layout.tiles");

    public static readonly ResourceKey LayoutSplit = ResourceKey.For("setup.display.layout.split");

    /// <summary>What each layout suits.</summary>
    public static readonly ResourceKey SuitsList = ResourceKey.For("setup.display.suits.list");

    /// <summary>
    /// SuitsSpotlight pairs with LayoutSpotlight through the shared segment "spotlight".
    /// </summary>
    public static readonly ResourceKey SuitsSpotlight = ResourceKey.For("setup.display.suits.spotlight");

    public static readonly ResourceKey SuitsTiles = ResourceKey.For("setup.display.suits.tiles");

    public static readonly ResourceKey SuitsSplit = ResourceKey.For("setup.display.suits.split");

    /// <summary>A screen may use any layout.</summary>
    public static readonly ResourceKey LayoutAny = ResourceKey.For("setup.display.layout.any");

    /// <summary>Marks the layout Setup recommends.</summary>
    public static readonly ResourceKey Suggested = ResourceKey.For("setup.display.layout.suggested");

    /// <summary>Themes.</summary>
    public static readonly ResourceKey ThemeLight = ResourceKey.For("setup.display.theme.light");

    /// <summary>
    /// ThemeDark is the second of the two theme keys.
    /// </summary>
    public static readonly ResourceKey ThemeDark = ResourceKey.For("setup.display.theme.dark");

    /// <summary>Preview.</summary>
    public static readonly ResourceKey PreviewSummary = ResourceKey.For("setup.display.preview.summary");

    /// <summary>
    /// The preview's four state keys end in idle, item, tender and done under
    /// "setup.display.preview.".
    /// </summary>
    public static readonly ResourceKey StateIdle = ResourceKey.For("setup.display.preview.idle");

    public static readonly ResourceKey StateItem = ResourceKey.For("setup.display.preview.item");

    public static readonly ResourceKey StateTender = ResourceKey.For("setup.display.preview.tender");

    public static readonly ResourceKey StateDone = ResourceKey.For("setup.display.preview.done");

    /// <summary>When the shop has no name to show.</summary>
    public static readonly ResourceKey PreviewShopFallback = ResourceKey.For("setup.display.preview.shop");

    /// <summary>The fake sale the preview shows. These may be written in any
    /// language, so they live in the catalogue and translate with it.</summary>
    public static readonly ResourceKey SampleProduct1 = ResourceKey.For("setup.display.sample.p1");

    /// <summary>
    /// SampleProduct2 through SampleProduct5 follow the same pattern, with paths ending p2 to p5.
    /// </summary>
    public static readonly ResourceKey SampleProduct2 = ResourceKey.For("setup.display.sample.p2");

    public static readonly ResourceKey SampleProduct3 = ResourceKey.For("setup.display.sample.p3");

    public static readonly ResourceKey SampleProduct4 = ResourceKey.For("setup.display.sample.p4");

    public static readonly ResourceKey SampleProduct5 = ResourceKey.For("setup.display.sample.p5");

    /// <summary>
    /// SampleProducts, just below, reads SampleProduct1 to SampleProduct6. Static field
    /// initialisers run in the order they are written, so the list must stay after all six fields;
    /// otherwise it would capture their default, unset values.
    /// </summary>
    public static readonly ResourceKey SampleProduct6 = ResourceKey.For("setup.display.sample.p6");

    /// <summary>The fake items, in order.</summary>
    public static readonly IReadOnlyList<ResourceKey> SampleProducts =
    [
        SampleProduct1, SampleProduct2, SampleProduct3,
        SampleProduct4, SampleProduct5, SampleProduct6,
    ];

    /// <summary>
    /// SampleCustomer, SampleCash and SampleWallet sit under "setup.display.sample." beside the
    /// product keys but are not in SampleProducts.
    /// </summary>
    public static readonly ResourceKey SampleCustomer = ResourceKey.For("setup.display.sample.customer");

    public static readonly ResourceKey SampleCash = ResourceKey.For("setup.display.sample.cash");

    public static readonly ResourceKey SampleWallet = ResourceKey.For("setup.display.sample.wallet");

    /// <summary>The sale number printed on the fake receipt.</summary>
    public static readonly ResourceKey SampleSaleNumber = ResourceKey.For("setup.display.sample.sale_number");

    /// <summary>
    /// Beta's key is "setup.display.beta", placed directly under the class prefix rather than in a
    /// card, row, monitor or sample group.
    /// </summary>
    public static readonly ResourceKey Beta = ResourceKey.For("setup.display.beta");
}
