using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;

namespace TalroVia.Presentation.Views;

/// <summary>The point-of-sale settings page, hosting each tab's control once it is built.</summary>
[EditionFeature(Feature.Setup)]
public sealed partial class PointOfSalePageView : UserControl
{
    /// <summary>The view model whose changes this view follows, or <c>null</c>.</summary>
    private PointOfSalePageViewModel? watched;

    /// <summary>Each hosted tab's factory, by tab key.</summary>
    private readonly Dictionary<string, Func<Control>> hosted = new(StringComparer.Ordinal);

    public PointOfSalePageView() => InitializeComponent();

    /// <summary>
    /// Registers the factory that builds a tab's control, then fills the selected tab.
    /// </summary>
    public void HostTab(string tabKey, Func<Control> build)
    {
        ArgumentNullException.ThrowIfNull(tabKey);
        ArgumentNullException.ThrowIfNull(build);

        // Registering a key again replaces its factory, but a tab already built keeps its existing
        // control because Fill never rebuilds.
        hosted[tabKey] = build;
        // Filling right away builds the control at once when the newly registered tab is already
        // the selected one.
        Fill();
    }

    /// <summary>The control currently hosted in a tab's host, for the screen test. Null when
    /// the tab has no host or has nothing hosted.</summary>
    public Control? HostedContent(string tabKey) => HostOf(tabKey)?.Content as Control;

    /// <param name="e"><c>PropertyName</c> is <c>null</c> when SEVERAL properties changed.</param>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means every property may have changed, so the selected tab is
        // rechecked too.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(PointOfSalePageViewModel.SelectedTabKey))
            Fill();
    }

    private void Fill()
    {
        var tab = watched?.SelectedTabKey;

        // Nothing is built when no tab is selected or the selected tab has no registered factory.
        if (tab is not null && hosted.TryGetValue(tab, out var build))
        {
            var host = HostOf(tab);
            // Each tab is built at most once, on its first selection; later selections reuse the
            // hosted control, and tabs without a host panel are skipped.
            if (host is not null && host.Content is null)
            {
                var content = build();
                host.Content = content;

                // The view model is told only about controls whose DataContext is a hosted
                // settings screen; other content is hosted silently.
                if (content.DataContext is IHostedSettingsScreen screen)
                    watched!.HostedScreenBuilt(tab, screen);
            }
        }
    }

    /// <summary>The host panel of a tab, or <c>null</c> for a tab with no host.</summary>
    private ContentControl? HostOf(string tabKey) => tabKey switch
    {
        "shortcuts" => this.FindControl<ContentControl>("ShortcutsHost"),
        "pay" => this.FindControl<ContentControl>("PayHost"),
        "more" => this.FindControl<ContentControl>("MoreHost"),
        _ => null
    };

    /// <summary>Dismisses the pending confirmation.</summary>
    private void OnDismiss(object? sender, RoutedEventArgs e)
        => (DataContext as PointOfSalePageViewModel)?.DismissConfirm();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PointOfSalePageViewModel model)
            ViewTasks.Observe(model.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as PointOfSalePageViewModel)?.Cancel();
}
