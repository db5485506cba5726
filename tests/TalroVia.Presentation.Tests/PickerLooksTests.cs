using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The picker box under the program's own theme: typing in its template's box narrows the list, Enter chooses.</summary>
public sealed class PickerLooksTests
{
    [AvaloniaFact]
    public void Picker_box_narrows_chooses_and_clears_through_its_template()
    {
        var picker = new PickerBox { Options = [new PickerOption(1, "Anna"), new PickerOption(2, "Bert")], ClearLabel = "Clear" };
        Window window = new() { Width = 800, Height = 600, Content = picker };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.NotNull(picker.Box);
        picker.Box.Focus();
        window.KeyTextInput("be");
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<PickerListPanel>(PopoverLayer.For(picker)?.OpenSurface);
        Assert.Equal("Bert", Assert.Single(picker.Matches).Title);

        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Bert", picker.SelectedOption?.Title);
        Assert.Equal("Bert", picker.Box.Text);

        var clear = picker.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Clear");
        Assert.True(clear.IsEffectivelyVisible);
        clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Null(picker.SelectedOption);
    }

    /// <summary>The time box under the program's own theme: its box keeps a border, its picker's hour and minute cells sit
    /// side by side wide enough to read, and an hour and a minute chosen become the box's time.</summary>
    [AvaloniaFact]
    public void Time_box_shows_its_border_and_a_readable_picker_that_sets_the_chosen_time()
    {
        var box = new TimeBox { Width = 120, Rule = new TalroVia.Core.Input.TimeRule(TalroVia.Core.Formatting.FormatProfile.Default), Value = new TimeOnly(8, 0) };
        Window window = new() { Width = 800, Height = 600, Content = box };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var border = box.GetVisualDescendants().OfType<Border>().Single(each => each.Name == "PART_BorderElement");
        Assert.NotEqual(default, border.BorderThickness);

        box.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_ClockButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var panel = Assert.IsType<TimePickerPanel>(PopoverLayer.For(box)?.OpenSurface);
        window.UpdateLayout();
        Assert.All(panel.HourCells.Where(cell => cell.IsVisible).Concat(panel.MinuteCells), cell => Assert.True(cell.Bounds.Width >= 40, cell.Text + " is " + cell.Bounds.Width + " wide"));

        panel.HourCells[9].Choose();
        panel.MinuteCells[3].Choose();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new TimeOnly(9, 15), box.Value);
    }
}
