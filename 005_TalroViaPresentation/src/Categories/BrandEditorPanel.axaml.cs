using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Categories;

/// <summary>
/// Focused-mode editor for a product brand.
/// </summary>
public sealed partial class BrandEditorPanel : UserControl
{
    public BrandEditorPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while the DataContext is unset or holds another type; every handler then does nothing
    /// rather than throw.
    /// </summary>
    private CategoriesPageViewModel? Model => DataContext as CategoriesPageViewModel;

    /// <summary>Puts the cursor in the name box when the editor opens, once the box is laid out.</summary>
    public void FocusName() => Avalonia.Threading.Dispatcher.UIThread.Post(() => BrandNameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>The form's × and Escape close it, as the page's Close does.</summary>
    private void OnBrandDismiss(object? sender, RoutedEventArgs e) => Model?.CloseBrandDialog();

    private void OnBrandSave(object? sender, RoutedEventArgs e)
    {
        // The save task is handed to Observe instead of awaited, so the click handler stays
        // synchronous.
        if (Model is { } m) CategoriesPageView.Observe(m.SaveBrandAsync(false));
    }

    private void OnBrandSaveAnother(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) CategoriesPageView.Observe(m.SaveBrandAsync(true));
    }

    private void OnArchiveBrand(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) CategoriesPageView.Observe(m.ArchiveBrandAsync());
    }
}
