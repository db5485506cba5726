/*
 * Builds the customer-facing second-monitor view and keeps its sizing resources in step with the
 * view model. The constructor makes the model the DataContext and loads the XAML. It looks up the
 * theme scope and scale host by name, then listens to model property changes and passes each new
 * control size to the model's SetViewport. ApplyResources is the one update path. It sets the
 * scope's theme variant from IsDark and applies a uniform scale transform. It then rebuilds a
 * single ResourceDictionary of font sizes, gaps, thicknesses and corner radii from the model's
 * metrics, skipping the rebuild when the inputs equal the last applied set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>The full-screen second-monitor display. Geometry is computed in C# and published as
/// scoped resources; the state layouts share one cell and show by visibility.</summary>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed partial class CustomerDisplayView : UserControl
{
    /// <summary>
    /// Width-to-height ratio applied to the header logo height: with m.Logo 40, CdLogo is 46 and
    /// CdLogoWidth is about 202.7.
    /// </summary>
    private const double LogoAspect = 4.406779661016949;
    /// <summary>
    /// Caps the width of the shop logo in the sale layout at this multiple of its height.
    /// </summary>
    private const double LogoMaxAspect = 2.4;
    /// <summary>
    /// Width cap for the larger idle-screen shop logo, as a multiple of its height.
    /// </summary>
    private const double LogoIdleMaxAspect = 4.5;

    private readonly CustomerDisplayViewModel _model;
    /// <summary>
    /// Null until found after InitializeComponent; while null, ApplyResources leaves the theme
    /// variant untouched.
    /// </summary>
    private ThemeVariantScope? _scope;
    /// <summary>
    /// Null until found after InitializeComponent; while null, no scale transform is applied.
    /// </summary>
    private LayoutTransformControl? _scaleHost;

    public CustomerDisplayView(CustomerDisplayViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        DataContext = model;
        // First pass runs before the XAML loads, so every Cd key is already in Resources; scope
        // and host are still null here, so only the dictionary is built.
        ApplyResources();
        InitializeComponent();
        _scope = this.FindControl<ThemeVariantScope>("Scope");
        _scaleHost = this.FindControl<LayoutTransformControl>("ScaleHost");
        // Second pass can now set the theme and scale; the dictionary rebuild is skipped because
        // the inputs match the first pass.
        ApplyResources();
        model.PropertyChanged += OnModelPropertyChanged;
        // Each new size goes to the model; if it answers by raising one of the listed names,
        // ApplyResources runs again.
        SizeChanged += (_, e) => model.SetViewport(e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>
    /// Starts at 1.0 to match the absent transform, so a model scale of 1 never creates one.
    /// </summary>
    private double _appliedScale = 1.0;
    /// <summary>
    /// Null until the first apply, so the first comparison always differs and the dictionary is
    /// built.
    /// </summary>
    private ResourceInputs? _appliedResources;

    // Every model input ApplyResources reads besides theme and scale. Equal inputs give an
    // element-for-element equal dictionary.
    private readonly record struct ResourceInputs(
        CustomerDisplayMetrics Metrics, double LogoScale,
        double NameScale, double NameUrduScale,
        double IdleScale, double IdleUrduScale,
        double ColNumber, double ColQuantity, double ColDiscount, double ColTax, double ColAmount);

    // Every name the model raises to say "ApplyResources may have new values".
    // PropertyName is null when every property changed — re-apply then. Unknown names are
    // no-ops; equality on ResourceInputs still dedups real ones.
    private static readonly System.Collections.Generic.HashSet<string> ResourceInputNames =
        new(new[] { nameof(CustomerDisplayViewModel.Metrics), nameof(CustomerDisplayViewModel.Scale),
                    nameof(CustomerDisplayViewModel.IsDark), nameof(CustomerDisplayViewModel.LogoScale),
                    nameof(CustomerDisplayViewModel.NameScale), nameof(CustomerDisplayViewModel.NameUrduScale),
                    nameof(CustomerDisplayViewModel.IdleScale), nameof(CustomerDisplayViewModel.IdleUrduScale),
                    nameof(CustomerDisplayViewModel.ColNumberWidth), nameof(CustomerDisplayViewModel.ColQuantityWidth),
                    nameof(CustomerDisplayViewModel.ColDiscountWidth), nameof(CustomerDisplayViewModel.ColTaxWidth),
                    nameof(CustomerDisplayViewModel.ColAmountWidth) },
            StringComparer.Ordinal);

    private void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // IsDark and Scale are listed though not part of ResourceInputs; ApplyResources handles
        // them before its equality check, so those changes still take effect.
        if (e.PropertyName == null || ResourceInputNames.Contains(e.PropertyName))
            ApplyResources();
    }

    // Pushes the computed geometry into this control's own resources so every bound FontSize /
    // Margin / Padding / CornerRadius resolves against it; unchanged inputs make it a no-op.
    private void ApplyResources()
    {
        // Owned ThemeVariant derivation: mirror the model's stamped IsDark — no dependence on the
        // window-level RequestedThemeVariant override being set yet.
        var variant = _model.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        var scope = _scope;
        // Assigns only when the variant actually differs from the scope's current one.
        if (scope is not null && !Equals(scope.RequestedThemeVariant, variant))
            scope.RequestedThemeVariant = variant;

        // Scale rides on the LayoutTransformControl host; an identity scale clears the transform.
        if (_scaleHost is { } host)
        {
            var scale = _model.Scale;
            // The 1e-9 tolerance treats tiny floating-point differences as no change.
            if (Math.Abs(scale - _appliedScale) > 1e-9)
            {
                // A scale of 1.25 gives ScaleTransform(1.25, 1.25); returning to 1.0 sets null
                // instead of an identity transform.
                host.LayoutTransform = Math.Abs(scale - 1.0) < 1e-9 ? null : new ScaleTransform(scale, scale);
                _appliedScale = scale;
            }
        }

        var inputs = new ResourceInputs(_model.Metrics, _model.LogoScale,
            _model.NameScale, _model.NameUrduScale,
            _model.IdleScale, _model.IdleUrduScale,
            _model.ColNumberWidth, _model.ColQuantityWidth, _model.ColDiscountWidth, _model.ColTaxWidth, _model.ColAmountWidth);
        // Record struct equality compares every field, so any changed metric or column width
        // forces a full rebuild.
        if (_appliedResources == inputs) return;
        _appliedResources = inputs;

        var m = inputs.Metrics;
        var gap = m.Gap;
        // A fresh dictionary is filled and assigned whole at the end, so bindings see one
        // replacement, not many partial updates.
        var resources = new ResourceDictionary();
        Set(resources, "CdCap", m.Caption);
        Set(resources, "CdSmall", m.Caption * 0.85);
        Set(resources, "CdBody", m.Body);
        Set(resources, "CdItem", m.Item);
        Set(resources, "CdTotal", m.Total);
        Set(resources, "CdHero", m.Hero);
        Set(resources, "CdJustName", m.Item * 1.12);
        // Derived from the name size: with Item 20, CdJustName is 22.4 and CdTiDisc is 32.48.
        Set(resources, "CdTiDisc", m.Item * 1.12 * 1.45);
        Set(resources, "CdDue", m.Total * 1.2);
        Set(resources, "CdTbox", m.Total * 1.4);
        Set(resources, "CdHeroName", m.Total * 0.90);
        Set(resources, "CdSplitName", m.Total * 0.8);
        Set(resources, "CdSplitAmt", m.Total * 1.25);
        Set(resources, "CdTileInitials", m.Item * 1.25);
        Set(resources, "CdQb", m.Item * 1.5);
        Set(resources, "CdRow", m.Row);
        Set(resources, "CdHeader", m.Row * 1.05);
        Set(resources, "CdGap", gap);
        Set(resources, "CdGapSide", gap * 0.7);
        Set(resources, "CdGapMid", gap * 0.5);
        Set(resources, "CdGapTight", gap * 0.25);
        Set(resources, "CdStrip", m.Strip);
        Set(resources, "CdSide", m.Side);
        Set(resources, "CdLogo", m.Logo * 1.15);
        Set(resources, "CdLogoWidth", m.Logo * 1.15 * LogoAspect);
        // LogoScale multiplies all three sale-logo sizes: Item 20 and LogoScale 1 give 52 height,
        // 124.8 max width and 18 text.
        Set(resources, "CdSlogo", m.Item * 2.6 * inputs.LogoScale);
        Set(resources, "CdSlogoMaxWidth", m.Item * 2.6 * inputs.LogoScale * LogoMaxAspect);
        Set(resources, "CdSlogoText", m.Item * 0.9 * inputs.LogoScale);
        // Idle logo sizes follow Hero instead of Item: Hero 100 and LogoScale 1 give 230 height,
        // 1035 max width and 75 text.
        Set(resources, "CdSlogoIdle", m.Hero * 2.3 * inputs.LogoScale);
        Set(resources, "CdSlogoIdleMaxWidth", m.Hero * 2.3 * inputs.LogoScale * LogoIdleMaxAspect);
        Set(resources, "CdSlogoIdleText", m.Hero * 0.75 * inputs.LogoScale);
        Set(resources, "CdIdleName", m.Total * 1.05);
        Set(resources, "CdIdleNameSized", m.Total * 1.05 * inputs.NameScale);
        Set(resources, "CdIdleNameUrdu", m.Total * 1.05 * inputs.NameUrduScale);
        Set(resources, "CdIdleLine", m.Item * inputs.IdleScale);
        Set(resources, "CdIdleLineUrdu", m.Item * inputs.IdleUrduScale);
        Set(resources, "CdThanks", m.Total * 1.5);
        // The negative factor gives tighter tracking that grows with the font: Total 30 gives
        // CdThanks 45, tracking -1.35 and line height 58.5.
        Set(resources, "CdThanksTracking", m.Total * 1.5 * -0.03);
        Set(resources, "CdThanksLine", m.Total * 1.5 * 1.30);
        Set(resources, "CdChangeDue", m.Hero);
        Set(resources, "CdBadge", m.Hero * 1.25);
        Set(resources, "CdBadgeGlyph", m.Hero * 0.70);
        Set(resources, "CdBadgeStroke", m.Hero * 0.1);
        Set(resources, "CdFigLabel", m.Caption);
        Set(resources, "CdFigValue", m.Body * 1.15);
        Set(resources, "CdFigLabelExact", m.Body);
        Set(resources, "CdFigValueExact", m.Item);
        Set(resources, "CdFigMin", m.Body * 8.6);
        Set(resources, "CdSaleNo", m.Caption * 1.1);
        Set(resources, "CdShopName", m.Item * inputs.NameScale);
        Set(resources, "CdShopNameUrdu", m.Item * inputs.NameUrduScale);
        Set(resources, "CdWaIcon", m.Strip * 0.60);
        Set(resources, "CdWaGlyph", m.Strip * 0.372);
        Set(resources, "CdWaLabel", m.Caption * 0.85);
        Set(resources, "CdWaNumber", m.Caption * 1.3);
        Set(resources, "CdPoweredBy", m.Caption * 0.9);
        Set(resources, "CdWaGap", m.Caption * 0.7);
        Set(resources, "CdGapThx", gap * 0.9);
        Set(resources, "CdFigGap", gap * 0.6);
        Set(resources, "CdPic", m.HeroPicture);
        Set(resources, "CdTileH", m.TileHeight);
        // List column widths, gathered by the model.
        Set(resources, "CdColNumber", inputs.ColNumber);
        // Column widths are taken as supplied by the model, with no scaling by metrics.
        Set(resources, "CdColQty", inputs.ColQuantity);
        Set(resources, "CdColDiscount", inputs.ColDiscount);
        Set(resources, "CdColTax", inputs.ColTax);
        Set(resources, "CdColAmount", inputs.ColAmount);
        // Thickness resources (scale with the gap: spacing shrinks/grows with type)...
        resources["CdPadMain"] = new Thickness(gap);
        resources["CdPadCell"] = new Thickness(gap * 0.7, 0);
        resources["CdPadCard"] = new Thickness(gap * 0.75, gap * 0.6);
        resources["CdPadBox"] = new Thickness(gap * 0.7, gap * 0.5);
        resources["CdPadStrip"] = new Thickness(gap, 0);
        resources["CdPadMini"] = new Thickness(gap * 0.75, gap * 0.35);
        resources["CdPadHero"] = new Thickness(gap * 1.1);
        resources["CdPadTender"] = new Thickness(gap * 0.8, gap * 0.7);
        resources["CdPadHead"] = new Thickness(gap * 0.75, gap * 0.2, gap * 0.75, gap * 0.3);
        // ... CornerRadius resources (styles pull these by key).
        resources["CdRadius"] = new CornerRadius(m.Radius);
        // A fixed 999 radius exceeds half the height of any normal element, so corners round fully
        // into a pill.
        resources["CdPill"] = new CornerRadius(999);
        resources["CdRadiusHero"] = new CornerRadius(m.Radius * 1.5);
        // The ring radius adds a fixed 6 to the scaled hero radius: Radius 10 gives 15 and 21.
        resources["CdRadiusHeroRing"] = new CornerRadius(m.Radius * 1.5 + 6);
        // ... asymmetric / positional padding resources.
        resources["CdPadChange"] = new Thickness(gap * 2.4, gap * 0.7, gap * 2.4, gap * 0.8);
        resources["CdPadFig"] = new Thickness(gap * 0.9, gap * 0.4);
        resources["CdPadFigExact"] = new Thickness(gap * 1.3, gap * 0.6);
        resources["CdThanksMargin"] = new Thickness(0, gap * 0.5, 0, gap * 0.7);
        resources["CdThanksMid"] = new Thickness(0, 0, 0, gap * 1.2);
        resources["CdThanksPad"] = new Thickness(0, m.Hero * 0.24, 0, 0);
        resources["CdSaleMargin"] = new Thickness(0, gap * 0.2, 0, 0);
        resources["CdFigStart"] = new Thickness(gap * 0.6, 0, 0, 0);
        resources["CdFigTop"] = new Thickness(0, gap * 0.3, 0, 0);
        resources["CdFigTopExact"] = new Thickness(0, gap * 0.9, 0, 0);
        // Negative thickness pushes the rings outward past their element: Hero 100 gives -11 and
        // -24 on every side.
        resources["CdRing1"] = new Thickness(-m.Hero * 0.11);
        resources["CdRing2"] = new Thickness(-m.Hero * 0.24);
        // Replaces the whole dictionary, so keys from the previous pass are not carried over.
        Resources = resources;
    }

    /// <summary>
    /// Stores the value as a boxed double, the type the bound sizes read.
    /// </summary>
    private static void Set(ResourceDictionary resources, string key, double value)
        => resources[key] = value;
}
