using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Presentation.Features.Labels;

[EditionFeature(Feature.LabelsAndTags)]
public sealed partial class DesignEditorView : UserControl
{
    public DesignEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is unset or another type; every handler below then does nothing.
    /// </summary>
    private DesignsPageViewModel? Model => DataContext as DesignsPageViewModel;

    // Puts the cursor in the name box and selects its text, then scrolls the
    // form to the top. The scroll is applied twice: now, and again once the
    // dispatcher reaches background priority, after pending layout work.
    public void FocusDefault()
    {
        NameBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        NameBox.SelectAll();
        FormScroll.ScrollToHome();
        Dispatcher.UIThread.Post(FormScroll.ScrollToHome,
            DispatcherPriority.Background);
    }

    private void OnBackToDesigns(object? sender, RoutedEventArgs e)
    {
        Model?.RequestLeave();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Cancel leaves the same way the back button does.
        Model?.RequestLeave();
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is not null)
        {
            // The task is discarded so the click handler returns at once; its completion and any
            // exception are not observed here.
            _ = Model.SaveEditorAsync();
        }
    }

    private void OnChangePaper(object? sender, RoutedEventArgs e)
    {
        Model?.ChangePaper();
    }

    private void OnChangeFormat(object? sender, RoutedEventArgs e)
    {
        if (Model is not null)
        {
            // Started without awaiting, as with saving.
            _ = Model.ChangeFormatAsync();
        }
    }

    private void OnUseSku(object? sender, RoutedEventArgs e)
    {
        Model?.Editor.UseSku();
    }
}
