using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.CustomerDisplay;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Content of the Settings →Customer display card: a skeuomorphic preview
/// monitor, the Layout / Decoration picks, and a toggle for the resting idle
/// screen. Built behind the Pro feature gate.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CustomerDisplayTabView : UserControl
{
    private readonly CustomerDisplayTabViewModel _model;

    public CustomerDisplayTabView(CustomerDisplayTabViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        // DataContext is set before InitializeComponent so the compiled bindings resolve against
        // the model from the first layout pass.
        DataContext = model;
        InitializeComponent();

        // The preview is its own read-only rendering of the same surface.
        var host = this.FindControl<ContentControl>("PreviewHost");
        // FindControl returns null when no "PreviewHost" is named, and the tab then shows no
        // preview instead of throwing.
        if (host is not null)
            host.Content = new CustomerDisplayView(model.Preview);
    }

    private void OnShowTest(object? sender, RoutedEventArgs e) => _model.ShowTestScreen();

    /// <summary>
    /// A failed image read is turned into a refusal carrying the picker's own read-failed text.
    /// </summary>
    private void OnLogoReadFailed(object? sender, RoutedEventArgs e) =>
        _model.LogoPicker.Refuse(_model.LogoPicker.ReadFailedText);

    /// <summary>A picture read goes to the tab's own command, which stores and shows it.</summary>
    private void OnLogoChosen(object? sender, Views.LogoChosenEventArgs e)
    {
        _model.LogoChosenCommand.Execute(e.File);
        e.Handled = true;
    }
}
