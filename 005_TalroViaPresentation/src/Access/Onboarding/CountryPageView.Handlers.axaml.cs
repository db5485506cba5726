/*
 * Code-behind for the country onboarding page: stores the view model as DataContext, catches plain
 * Up/Down presses before child controls do to step the view model's selection and scroll the list
 * to it, and forwards Continue and Back clicks to the view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Access.Onboarding;

public sealed partial class CountryPageView : UserControl
{
    public CountryPageView(CountryPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // Tunnel routing runs this handler before the focused child sees the key.
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    // Up/Down move the list selection, but never while the zone drop-down is open.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Modified presses such as Shift+Up pass through untouched.
        if (e.KeyModifiers != KeyModifiers.None
            || e.Key is not (Key.Up or Key.Down)
            || DataContext is not CountryPageViewModel viewModel
            || this.FindControl<ComboBox>("ZonePicker") is { IsDropDownOpen: true })
        {
            return;
        }

        viewModel.MoveSelection(e.Key == Key.Up ? -1 : 1);
        this.FindControl<ListBox>("CountryList")!.ScrollIntoView(viewModel.Selected);
        // Marking handled stops the list from moving its selection a second time.
        e.Handled = true;
    }

    private void OnContinue(object? sender, RoutedEventArgs e) => ((CountryPageViewModel)DataContext!).Continue();

    private void OnBack(object? sender, RoutedEventArgs e) => ((CountryPageViewModel)DataContext!).GoBack();
}
