/*
 * Avalonia page that hands checklist rows, carried in each clicked button's Tag, to the checklist
 * of the SetupChecklistPageViewModel set as DataContext.
 */
using TalroVia.Application.Onboarding.Access;
using Avalonia.Controls;

namespace TalroVia.Presentation.Setup;

public sealed partial class SetupChecklistPage : UserControl
{
    public SetupChecklistPage(SetupChecklistPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Leaves DataContext unset, so both click handlers do nothing until a
    /// SetupChecklistPageViewModel is assigned.
    /// </summary>
    public SetupChecklistPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read on every click, so it follows DataContext changes; null for any other DataContext type.
    /// </summary>
    private SetupChecklistViewModel? Checklist => (DataContext as SetupChecklistPageViewModel)?.Checklist;

    private void OnAnswerRow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Tag carries the row; buttons without one are ignored.
        if (sender is Button { Tag: SetupChecklistRow row } && Checklist is { } checklist)
        {
            checklist.Answer(row);
        }
    }

    private void OnOpenRow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { Tag: SetupChecklistRow row })
        {
            Checklist?.Open(row);
        }
    }
}
