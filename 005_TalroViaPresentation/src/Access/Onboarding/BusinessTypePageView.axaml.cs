using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>The business-type page: the shop types as tiles, each with its glyph, name and line.</summary>
public sealed partial class BusinessTypePageView : UserControl
{
    public BusinessTypePageView()
    {
        InitializeComponent();
    }

    /// <summary>Enter without modifiers presses the page's primary button when the chosen
    /// type allows continuing.</summary>
    private void OnTilesPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter and Return both count, and any held modifier lets the key pass through, so
        // Shift+Enter or Ctrl+Enter keep their usual meaning inside the tiles.
        if (e.Key is not (Key.Enter or Key.Return) || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // A type that does not allow continuing leaves the key unhandled rather than swallowing
        // it.
        if (DataContext is BusinessTypePageViewModel viewModel && viewModel.CanContinue)
        {
            // Handled is set only when the primary button actually pressed, so an unhandled Enter
            // still bubbles on.
            e.Handled = this.FindControl<SetupPage>("Page")!.PressPrimary();
        }
    }

    /// <summary>
    /// The data context is assumed to be the business-type view model; any other context throws
    /// here.
    /// </summary>
    private void OnContinue(object? sender, RoutedEventArgs e)
    {
        ((BusinessTypePageViewModel)DataContext!).Continue();
    }

    private void OnBack(object? sender, RoutedEventArgs e)
    {
        ((BusinessTypePageViewModel)DataContext!).GoBack();
    }

    /// <summary>Focus moves to the selected tile once the page is loaded, deferred one UI pass
    /// so the visuals are attached before focusing.</summary>
    private void OnTilesLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded priority runs after layout attaches the tile visuals; focusing straight from the
        // event could find no tile to focus.
        Dispatcher.UIThread.Post(FocusTile, DispatcherPriority.Loaded);
    }
}

/// <summary>One tile: the shop type, its glyph, its name and the line a shopkeeper reads to
/// place themselves.</summary>
public sealed record BusinessTypeTile(
    AccessBusinessType Type, Symbol Glyph, string Name, string Line, bool IsAvailable = true);
