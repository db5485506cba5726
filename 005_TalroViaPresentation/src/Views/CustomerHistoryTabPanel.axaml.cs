/*
 * Hosts a caller-supplied table in a content slot, passes an icon through to its empty-state card,
 * and on retry asks the bound history tab to reload.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class CustomerHistoryTabPanel : UserControl
{
    public CustomerHistoryTabPanel()
    {
        InitializeComponent();
    }

    public object? Table
    {
        get => TableSlot.Content;
        set => TableSlot.Content = value;
    }

    public FluentIcons.Common.Symbol Glyph
    {
        get => EmptyCard.Glyph;
        set => EmptyCard.Glyph = value;
    }

    private void OnRetry(object? sender, RoutedEventArgs e)
    {
        // Retry does nothing unless the data context is a CustomerHistoryTab.
        if (DataContext is CustomerHistoryTab tab)
        {
            // The reload task is handed to ViewTasks.Observe instead of being awaited here.
            ViewTasks.Observe(tab.ReloadAsync());
        }
    }
}
