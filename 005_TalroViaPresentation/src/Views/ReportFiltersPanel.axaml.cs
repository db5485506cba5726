using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>A report's "More filters" panel over its <see cref="ReportFiltersViewModel"/>: the filter groups with one field
/// each, and Clear, Cancel and Apply.</summary>
[EditionFeature(Feature.Reports)]
public sealed partial class ReportFiltersPanel : UserControl
{
    public ReportFiltersPanel() => InitializeComponent();

    private ReportFiltersViewModel? Model => DataContext as ReportFiltersViewModel;

    private void OnClear(object? sender, RoutedEventArgs e) => Model?.Clear();

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnApply(object? sender, RoutedEventArgs e) => Model?.Apply();
}
