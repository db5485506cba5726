using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// The country page — where the shop is: the list of countries to choose from.
/// </summary>
public sealed partial class CountryPageView : UserControl
{
    /// <summary>Loads the page's layout.</summary>
    public CountryPageView()
    {
        // The layout must be loaded before any bound control exists.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The cast assumes the DataContext was set to this page's view model before any button can be
    /// clicked; otherwise it throws.
    /// </summary>
    private void OnContinue(object? sender, RoutedEventArgs e) =>
        ((CountryPageViewModel)DataContext!).Continue();

    private void OnBack(object? sender, RoutedEventArgs e) =>
        ((CountryPageViewModel)DataContext!).GoBack();
}

/// <summary>
/// One country in the list: its code and what it is called.
/// </summary>
/// <param name="Code">The country's ISO code — what the shop's record keeps.</param>
/// <param name="Name">What the country is called, read out against the language setting.</param>
public sealed record CountryRow(string Code, string Name);
