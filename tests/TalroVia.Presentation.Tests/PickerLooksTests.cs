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
}
