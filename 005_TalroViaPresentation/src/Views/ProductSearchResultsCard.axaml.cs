using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Wraps <see cref="ProductPickerView"/> as the shared search-results dropdown. The host
/// binds <c>DataContext</c> to an <see cref="IProductSearchSurface"/>; picker row taps and
/// the picker's "see all" request are forwarded to that surface.
///
/// The card draws its floating chrome (border, corner radius and
/// <c>BrarivanShadowPopover</c>) through the <c>suggest</c> class and scrolls its content
/// up to a 620-px maximum height.
/// </summary>
public partial class ProductSearchResultsCard : UserControl
{
    public ProductSearchResultsCard()
    {
        // This loads the XAML that wires the picker's Chosen and SeeAllRequested to the handlers
        // below.
        InitializeComponent();
    }

    /// <summary>
    /// Optional custom Footer content the card shows after the search results. The Footer
    /// object is rendered verbatim inside a ContentPresenter so any visual root (Button,
    /// Border, TextBlock) drops in unchanged.
    /// </summary>
    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>
    /// The sender and event args are ignored. If DataContext is not an IProductSearchSurface,
    /// including null, the request is silently dropped.
    /// </summary>
    private void OnSeeAllRequested(object? sender, EventArgs e)
    {
        // Picker-footer "see all products" request, handed to the host surface.
        if (DataContext is IProductSearchSurface surface)
        {
            surface.RequestFindProduct();
        }
    }

    /// <summary>
    /// The product id goes to the surface unchanged. The tap is a no-op whenever DataContext is not
    /// an IProductSearchSurface.
    /// </summary>
    private void OnPickerChosen(object? sender, Guid productUid)
    {
        // A row tap on the inner picker routes through the host-agnostic surface
        // contract, so the card never needs to know which host it sits in.
        if (DataContext is IProductSearchSurface surface)
        {
            surface.Pick(productUid);
        }
    }

    /// <summary>
    /// Footer defaults to one-way binding. The XAML reads it by element name (#CardRoot), not
    /// through the surface DataContext, so it still shows when the result list is hidden.
    /// </summary>
    public static readonly StyledProperty<object?> FooterProperty =
        AvaloniaProperty.Register<ProductSearchResultsCard, object?>(nameof(Footer), defaultBindingMode: BindingMode.OneWay);
}
