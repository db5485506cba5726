using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>One existing serial number being filed as installed on a device: a date and the
/// covers that apply. Save files the record; Cancel closes it without filing.</summary>
[EditionFeature(Feature.ImeiCopyAssurance)]
public sealed partial class DeviceInstalledOnView : UserControl
{
    public DeviceInstalledOnView() => InitializeComponent();

    private DeviceInstalledOnViewModel? Model => DataContext as DeviceInstalledOnViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Bails out when another handler already took the key, when no open model is bound, or
        // when the view is hidden, so a shortcut can't save this form from behind another page.
        if (e.Handled || Model is not { IsOpen: true } model || !IsEffectivelyVisible)
            return;

        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            // Marked handled before saving starts so parent views don't act on the same key.
            e.Handled = true;
            SerialNumbersPageView.Observe(model.SaveAsync(default));
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            SerialNumbersPageView.Observe(model.SaveAsync(default));
    }

    /// <summary>
    /// Does nothing when no model is bound.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.RequestClose();
}
