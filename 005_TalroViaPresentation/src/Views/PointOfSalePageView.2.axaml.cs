using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Setup;
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace TalroVia.Presentation.Views; [EditionFeature(Feature.PointOfSale)] public sealed partial class PointOfSalePageView : UserControl
{
    private PointOfSalePageViewModel? watched;
    private readonly Dictionary<string, Func<Control>> hosted = new(StringComparer.Ordinal);
    public PointOfSalePageView() => InitializeComponent();
    public void HostTab(string tabKey, Func<Control> build)
    {
        ArgumentNullException.ThrowIfNull(tabKey);
        ArgumentNullException.ThrowIfNull(build);
        // A later builder for the same key replaces the earlier one but never rebuilds a host that
        // is already filled.
        hosted[tabKey] = build;
        Fill();
    }
    public Control? HostedContent(string tabKey) => HostOf(tabKey)?.Content as Control;
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model so its tab changes no longer fill this view.
        if (watched is not null)
        {
            watched.PropertyChanged -= OnModelChanged;
        }
        watched = DataContext as PointOfSalePageViewModel;
        if (watched is not null)
        {
            watched.PropertyChanged += OnModelChanged;
        }
        Fill();
    }
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so the selected tab
        // is checked again.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(PointOfSalePageViewModel.SelectedTabKey))
        {
            Fill();
        }
    }
    private void Fill()
    {
        var key = watched?.SelectedTabKey;
        // Builds only when the selected tab has a builder and a known host that is still empty, so
        // each tab is built once and later calls do nothing.
        if (key is null || !hosted.TryGetValue(key, out var build) || HostOf(key) is not { Content: null } host)
        {
            return;
        }
        var control = build();
        host.Content = control;
        if (control.DataContext is IHostedSettingsScreen screen)
        {
            // The key came from the watched model, so it is not null here.
            watched!.HostedScreenBuilt(key, screen);
        }
    }
    private ContentControl? HostOf(string tabKey) => tabKey switch
    {
        "shortcuts" => this.FindControl<ContentControl>("ShortcutsHost"),
        "pay" => this.FindControl<ContentControl>("PayHost"),
        "more" => this.FindControl<ContentControl>("MoreHost"),
        _ => null,
    };
    private void OnDismiss(object? sender, RoutedEventArgs e) => (DataContext as PointOfSalePageViewModel)?.DismissConfirm();
}
