using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading.Tasks;
namespace TalroVia.Presentation.Views;
/// <summary>The product the shop chose in the picker.</summary>
public sealed class ProductPickedEventArgs : RoutedEventArgs

{
    /// <summary>Creates the arguments for the chosen row.</summary>
    public ProductPickedEventArgs(RoutedEvent routedEvent, ProductPick pick) : base(routedEvent)
        => Pick = pick;

    /// <summary>Gets the chosen catalogue row.</summary>
    public ProductPick Pick { get; }

    /// <summary>The text typed or scanned in the box when the row was chosen, such as a pack's own barcode.</summary>
    public string Text { get; init; } = string.Empty;
}

/// <summary>The text the shop had read while the catalogue had no row to lift it into.</summary>
public sealed class ProductNotFoundEventArgs : RoutedEventArgs

{
    /// <summary>Creates the arguments for the text that did not resolve.</summary>
    public ProductNotFoundEventArgs(RoutedEvent routedEvent, string text) : base(routedEvent)
        => Text = text;

    /// <summary>Gets the text that did not resolve to a product.</summary>
    public string Text { get; }
}

/// <summary>A box that holds one catalogue product and searches the catalogue as the shop types.</summary>
[TemplatePart(FramePart, typeof(Border))]
[PseudoClasses(OpenPseudoClass, ChosenPseudoClass)]
public sealed partial class ProductPicker : TemplatedControl, IPopoverOwner
{
    /// <summary>How long the control waits after the shop stops typing before it asks the catalogue, so a burst of keystrokes is one query.</summary>
    public static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(100);

    private const string BoxPart = "PART_Box";
    private const string FramePart = "PART_Frame";
    private const string ClearPart = "PART_Clear";
    private const string OpenPseudoClass = ":open";
    private const string ChosenPseudoClass = ":chosen";

    /// <summary>Identifies the <see cref="Source"/> property — the catalogue the box searches.</summary>
    public static readonly StyledProperty<IProductPicking?> SourceProperty =
        AvaloniaProperty.Register<ProductPicker, IProductPicking?>(nameof(Source));

    /// <summary>Identifies the <see cref="LibrarySource"/> property — the reference shelves every panel reads from.</summary>
    public static readonly StyledProperty<ILibraryPicking?> LibrarySourceProperty =
        AvaloniaProperty.Register<ProductPicker, ILibraryPicking?>(nameof(LibrarySource));

    /// <summary>Identifies the <see cref="CreateActionText"/> property — the create action's caption, carried through unchanged.</summary>
    public static readonly StyledProperty<string?> CreateActionTextProperty =
        AvaloniaProperty.Register<ProductPicker, string?>(nameof(CreateActionText));

    /// <summary>Identifies the <see cref="CreateActionDetail"/> property — the create action's two-line preview body, carried through unchanged.</summary>
    public static readonly StyledProperty<string?> CreateActionDetailProperty =
        AvaloniaProperty.Register<ProductPicker, string?>(nameof(CreateActionDetail));

    /// <summary>Identifies the <see cref="Scope"/> property — the part of the catalogue the control offers a create action in.</summary>
    public static readonly StyledProperty<ProductPickScope> ScopeProperty =
        AvaloniaProperty.Register<ProductPicker, ProductPickScope>(nameof(Scope));

    /// <summary>Identifies the <see cref="Words"/> property — the words the control and the panel it opens show.</summary>
    public static readonly StyledProperty<ProductPickerWords?> WordsProperty =
        AvaloniaProperty.Register<ProductPicker, ProductPickerWords?>(nameof(Words));

    /// <summary>Identifies the <see cref="SelectedProduct"/> property — the row the box holds.</summary>
    public static readonly StyledProperty<ProductPick?> SelectedProductProperty =
        AvaloniaProperty.Register<ProductPicker, ProductPick?>(nameof(SelectedProduct), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>Identifies the <see cref="SelectedProductUid"/> property — the box's address, kept in step with <see cref="SelectedProduct"/>.</summary>
    public static readonly StyledProperty<Guid?> SelectedProductUidProperty =
        AvaloniaProperty.Register<ProductPicker, Guid?>(
            nameof(SelectedProductUid),
            defaultBindingMode: BindingMode.TwoWay,
            coerce: CoerceUid);

    /// <summary>Identifies the <see cref="Placeholder"/> property — the grey hint the box shows while it is empty.</summary>
    public static readonly StyledProperty<string?> PlaceholderProperty =
        AvaloniaProperty.Register<ProductPicker, string?>(nameof(Placeholder));

    /// <summary>Identifies the <see cref="ClearLabel"/> property — the caption of the strip's clear action.</summary>
    public static readonly StyledProperty<string?> ClearLabelProperty =
        AvaloniaProperty.Register<ProductPicker, string?>(nameof(ClearLabel));

    /// <summary>Identifies the <see cref="BoxName"/> property — the box's automation name and the name of the panel it opens.</summary>
    public static readonly StyledProperty<string?> BoxNameProperty =
        AvaloniaProperty.Register<ProductPicker, string?>(nameof(BoxName));

    /// <summary>Identifies the <see cref="Icon"/> property — the glyph inside the box, so a field wears the symbol of the one thing it holds.</summary>
    public static readonly StyledProperty<Symbol> IconProperty =
        AvaloniaProperty.Register<ProductPicker, Symbol>(nameof(Icon), (Symbol)253);

    /// <summary>Identifies the <see cref="PickedCommand"/> property — run with the selected product whenever the box's answer changes.</summary>
    public static readonly StyledProperty<ICommand?> PickedCommandProperty =
        AvaloniaProperty.Register<ProductPicker, ICommand?>(nameof(PickedCommand));

    /// <summary>Identifies the <see cref="CanClear"/> read-only property.</summary>
    public static readonly DirectProperty<ProductPicker, bool> CanClearProperty =
        AvaloniaProperty.RegisterDirect<ProductPicker, bool>(nameof(CanClear), picker => picker.canClear);

    /// <summary>Identifies the <see cref="ProductPicked"/> routed event — raised when a product is picked.</summary>
    public static readonly RoutedEvent<ProductPickedEventArgs> ProductPickedEvent =
        RoutedEvent.Register<ProductPicker, ProductPickedEventArgs>(nameof(ProductPicked), RoutingStrategies.Bubble);

    /// <summary>Identifies the <see cref="ProductNotFound"/> routed event — raised when the entered text resolves to no product.</summary>
    public static readonly RoutedEvent<ProductNotFoundEventArgs> ProductNotFoundEvent =
        RoutedEvent.Register<ProductPicker, ProductNotFoundEventArgs>(nameof(ProductNotFound), RoutingStrategies.Bubble);

    private readonly DispatcherTimer pause;
    private readonly ProductPickerModel model;
    private bool canClear;
    private bool isEditing;
    private bool writingBox;
    private bool isOpen;
    private bool hidingSelf;
    private ProductPickerWords? windowWords;
    private ILocaliser? windowWordsFor;
    private Border? frame;

    public event EventHandler<ProductPickedEventArgs>? ProductPicked
    {
        add => AddHandler(ProductPickedEvent, value);
        remove => RemoveHandler(ProductPickedEvent, value);
    }

    public event EventHandler<ProductNotFoundEventArgs>? ProductNotFound
    {
        add => AddHandler(ProductNotFoundEvent, value);
        remove => RemoveHandler(ProductNotFoundEvent, value);
    }

    /// <summary>Gets or sets the seam to the product catalogue.</summary>
    public IProductPicking? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>Gets or sets the seam to the reference shelves every panel reads from.</summary>
    public ILibraryPicking? LibrarySource
    {
        get => GetValue(LibrarySourceProperty);
        set => SetValue(LibrarySourceProperty, value);
    }

    /// <summary>Gets or sets the create action's caption, carried through unchanged.</summary>
    public string? CreateActionText
    {
        get => GetValue(CreateActionTextProperty);
        set => SetValue(CreateActionTextProperty, value);
    }

    /// <summary>Gets or sets the create action's two-line preview body, carried through unchanged.</summary>
    public string? CreateActionDetail
    {
        get => GetValue(CreateActionDetailProperty);
        set => SetValue(CreateActionDetailProperty, value);
    }

    /// <summary>Gets or sets the part of the catalogue the control offers a create action in.</summary>
    public ProductPickScope Scope
    {
        get => GetValue(ScopeProperty);
        set => SetValue(ScopeProperty, value);
    }

    /// <summary>Gets or sets the words the control and the panel it opens show.</summary>
    public ProductPickerWords? Words
    {
        get => GetValue(WordsProperty);
        set => SetValue(WordsProperty, value);
    }

    /// <summary>Gets or sets the catalogue row the box holds.</summary>
    public ProductPick? SelectedProduct
    {
        get => GetValue(SelectedProductProperty);
        set => SetValue(SelectedProductProperty, value);
    }

    /// <summary>Gets or sets the uid of the chosen row.</summary>
    public Guid? SelectedProductUid
    {
        get => GetValue(SelectedProductUidProperty);
        set => SetValue(SelectedProductUidProperty, value);
    }

    /// <summary>Gets or sets the grey hint the box shows while it is empty.</summary>
    public string? Placeholder
    {
        get => GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>Gets or sets the caption of the strip's clear action.</summary>
    public string? ClearLabel
    {
        get => GetValue(ClearLabelProperty);
        set => SetValue(ClearLabelProperty, value);
    }

    /// <summary>Gets or sets the box's automation name and the name of the panel it opens; when unset the panel takes the control's own words.</summary>
    public string? BoxName
    {
        get => GetValue(BoxNameProperty);
        set => SetValue(BoxNameProperty, value);
    }

    /// <summary>Gets or sets the glyph inside the box.</summary>
    public Symbol Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Gets or sets the command run with the selected product whenever the box's answer changes.</summary>
    public ICommand? PickedCommand
    {
        get => GetValue(PickedCommandProperty);
        set => SetValue(PickedCommandProperty, value);
    }

    /// <summary>Gets a value indicating whether the box holds something to clear.</summary>
    public bool CanClear => canClear;

    /// <summary>Prepares the picker's panel on the layer ahead of its first open.</summary>
    public static void PrepareIn(PopoverLayer layer) => ProductPickerPanel.PrepareIn(layer);

    /// <summary>Gets the model the panel binds.</summary>
    public ProductPickerModel Model => model;

    /// <summary>Gets a value indicating whether the panel is open.</summary>
    public bool IsOpen => isOpen;

    #region the answer

    /// <summary>Chooses a row from outside the box.</summary>
    public void Choose(ProductPick pick)
    {
        // A null row is rejected here, before it can reach Pick.
        ArgumentNullException.ThrowIfNull(pick);
        Pick(pick);
    }

    /// <summary>Puts the box back to no product, abandoning any half-typed text.</summary>
    public void ClearSelection()
    {
        SelectedProduct = null;
        EndEditing();
    }

    #endregion

    public void OnPopoverOpened()
    {
    }

    /// <summary>
    /// Called once the panel has closed. A close the layer made on its own (not through HideList)
    /// ends the edit too, so half-typed text is not left behind a closed list.
    /// </summary>
    public void OnPopoverClosed(bool restoreFocus)
    {
        isOpen = false;
        PseudoClasses.Set(OpenPseudoClass, false);
        if (!hidingSelf && isEditing)
        {
            EndEditing();
        }

        if (restoreFocus)
        {
            Focus();
        }
    }

    /// <summary>
    /// Any non-null uid is replaced by the uid of the held product, so a uid can only be cleared
    /// from outside, never pointed at a row the box does not hold; with no product held it coerces
    /// to null.
    /// </summary>
    private static Guid? CoerceUid(AvaloniaObject owner, Guid? value)
        => value is null ? null : ((ProductPicker)owner).SelectedProduct?.Uid;

    private async Task ChooseOnEnterAsync()
    {
        // The await resumes on the UI thread, and by then the shop may have picked a row or
        // cleared the box, so a result that arrives after editing ended is dropped.
        ProductPick? pick = await model.ResolveAsync().ConfigureAwait(true);
        if (!isEditing)
        {
            return;
        }

        if (pick is not null)
        {
            Pick(pick);
            return;
        }

        // A null pick alone is not enough to report "not found": only when the model says the
        // search found nothing is the trimmed text raised, so a pending or empty query raises no
        // event.
        if (model.FoundNothing)
        {
            ScanSound.ReportIfScanned(this, ProductEntryOutcome.Unresolved);
            RaiseEvent(new ProductNotFoundEventArgs(ProductNotFoundEvent, model.Query.Trim()));
        }

        // When nothing resolved, the panel is brought back in line with the model so it stays open
        // on the rows or empty state.
        UpdatePopover();
    }

    private void OnPauseTick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer one-shot, so each pause after typing runs exactly one
        // search.
        pause.Stop();
        model.SearchAsync();
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ShouldShow decides whether the panel is open; other model changes are left to the
        // panel's own bindings.
        if (e.PropertyName == nameof(ProductPickerModel.ShouldShow))
        {
            UpdatePopover();
        }
    }

    private void OnPickRequested(ProductPick pick) => Pick(pick);

    private void OnCreateRequested(string text)
    {
        // Empty text never raises a not-found event, and neither does a create request that
        // arrives once editing has ended.
        if (isEditing && text.Length > 0)
        {
            RaiseEvent(new ProductNotFoundEventArgs(ProductNotFoundEvent, text));
        }
    }

    private void OnBoxGotFocus(object? sender, FocusChangedEventArgs e) => SelectAllWhenFocused();

    /// <summary>
    /// The order matters: the model is reset before the box is rewritten so the rewrite does not
    /// start a fresh search, and the list is hidden last without restoring focus, since focus stays
    /// in the box.
    /// </summary>
    private void EndEditing()
    {
        pause.Stop();
        isEditing = false;
        model.Reset();
        // The box falls back to the held product's title, or to empty when nothing is held,
        // dropping half-typed text.
        WriteBox(DisplayOf(SelectedProduct));
        SelectAllWhenFocused();
        HideList(false);
    }

    /// <summary>Hides the panel through the layer it is shown on.</summary>
    private void HideList(bool restoreFocus)
    {
        // Hiding a panel that is not open is a no-op, so EndEditing can call this on every path.
        if (!isOpen)
        {
            return;
        }

        PopoverLayer? layer = PopoverLayer.For(this);
        if (layer is not null)
        {
            // The flag is set only for the duration of the hide and reset in finally, so a close
            // raised by this call can be told apart from one the layer makes on its own, even if
            // Hide throws.
            hidingSelf = true;
            try
            {
                layer.Hide(this, restoreFocus);
            }
            finally
            {
                hidingSelf = false;
            }
        }
    }

    /// <summary>Opens the panel over the layer — bound to the control's own model, its width the control's actual width clamped to the panel's range, its automation name the box's.</summary>
    private void OpenList()
    {
        // Without a layer up the tree the panel cannot open and the call does nothing, leaving
        // isOpen false.
        PopoverLayer? layer = PopoverLayer.For(this);
        if (layer is null)
        {
            return;
        }

        // Words are refreshed on every open so a layer whose localiser has changed shows current
        // text.
        model.Words = EffectiveWords();
        // New words refresh the model, whose ShouldShow may already have opened the panel.
        if (isOpen)
        {
            return;
        }

        ProductPickerPanel panel = layer.Surface<ProductPickerPanel>(() => new ProductPickerPanel());
        // The panel follows the box's width but never goes outside 440 to 640; a 300-wide box gets
        // a 440-wide panel, a 900-wide one a 640-wide panel.
        panel.Width = Math.Clamp(Bounds.Width, ProductPickerPanel.MinimumListWidth, ProductPickerPanel.MaximumListWidth);
        panel.DataContext = model;
        AutomationProperties.SetName(panel, string.IsNullOrEmpty(BoxName) ? model.Words.Text(ProductPickerStringKeys.Region) : BoxName!);
        // The open state and pseudo-class are set only when the layer accepts the panel, so a
        // refused show leaves the control closed.
        if (layer.Show(this, this, panel, PopoverAlignment.Start, takesFocus: false, modal: false, interactive: false))
        {
            isOpen = true;
            PseudoClasses.Set(OpenPseudoClass, true);
        }
    }

    /// <summary>Gets the words the control shows — the bound words first, then words from the layer's localiser, and the panel's defaults when neither is there.</summary>
    private ProductPickerWords EffectiveWords()
    {
        ProductPickerWords? bound = Words;
        if (bound is not null)
        {
            return bound;
        }

        ILocaliser? host = PopoverLayer.For(this)?.Localiser;
        if (host is null)
        {
            return ProductPickerWords.Empty;
        }

        // The words built from a localiser are cached and rebuilt only when the layer's localiser
        // is a different instance.
        if (!ReferenceEquals(windowWordsFor, host))
        {
            windowWords = new ProductPickerWords(host);
            windowWordsFor = host;
        }

        return windowWords!;
    }

    /// <summary>Writes any wording the consumer has not set onto the placeholder and clear-label properties.</summary>
    private void ApplyDefaultWords()
    {
        ProductPickerWords words = EffectiveWords();
        // Only empty wording is filled, and through SetCurrentValue, so a consumer's value or
        // binding is kept and an empty default never overwrites anything.
        if (string.IsNullOrEmpty(Placeholder))
        {
            string placeholder = words.Text(ProductPickerStringKeys.Placeholder);
            if (placeholder is { Length: > 0 })
            {
                SetCurrentValue(PlaceholderProperty, placeholder);
            }
        }

        if (string.IsNullOrEmpty(ClearLabel))
        {
            string clear = words.Text(ProductPickerStringKeys.Clear);
            if (clear is { Length: > 0 })
            {
                SetCurrentValue(ClearLabelProperty, clear);
            }
        }
    }

    /// <summary>
    /// Titles go through the effective words so the box text follows the same localisation as the
    /// panel.
    /// </summary>
    private string DisplayOf(ProductPick? pick) => pick is null ? string.Empty : EffectiveWords().Title(pick);
}
