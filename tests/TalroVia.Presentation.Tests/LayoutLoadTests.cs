/*
 * Builds every layout class in the program's assembly that has a parameterless constructor and an
 * InitializeComponent method, shows each one in a headless window and runs one layout pass.
 * Failures are collected rather than thrown, so one broken layout does not hide the others. A
 * second test drives the shell's zoom and full-screen keys, and puts the machine's zoom file back
 * whatever the outcome.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// Every layout the program compiles, that can be built on its own, builds and renders on the headless
/// platform under the program's own App: a missing resource, style or template fails it.
/// </summary>
public sealed class LayoutLoadTests
{
    /// <summary>
    /// Reflection picks the candidates: a concrete, non-generic Control with an instance
    /// InitializeComponent, public or not, and a parameterless constructor, which
    /// Activator.CreateInstance needs below.
    /// </summary>
    private static IEnumerable<Type> StandaloneLayouts() =>
        typeof(App).Assembly.GetTypes()
            .Where(type => typeof(Control).IsAssignableFrom(type) && !type.IsAbstract && !type.IsGenericTypeDefinition
                && type.GetMethod("InitializeComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is not null
                && type.GetConstructor(Type.EmptyTypes) is not null);

    [AvaloniaFact]
    public void Every_standalone_layout_builds_and_renders()
    {
        List<string> failures = [];
        int built = 0;
        foreach (Type type in StandaloneLayouts())
        {
            try
            {
                Control control = (Control)Activator.CreateInstance(type)!;
                // A layout that is itself a Window is shown as it is; any other control becomes
                // the content of a new window so it can be measured and arranged.
                Window host = control as Window ?? new Window { Content = control };
                host.Show();
                host.UpdateLayout();
                host.Close();
                built++;
            }
            catch (Exception fault)
            {
                // Activator.CreateInstance wraps an exception thrown in a constructor in a
                // TargetInvocationException, so the inner cause is reported and the message names
                // the real failure, not the wrapper.
                Exception inner = fault is TargetInvocationException { InnerException: { } cause } ? cause : fault;
                failures.Add(type.FullName + ": " + inner.GetType().Name + ": " + inner.Message);
            }
        }

        // With no candidate found, the loop would pass without testing anything; this assertion
        // rules that out.
        Assert.True(built > 0);
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    /// <summary>On the till, Ctrl+Plus zooms the whole window a step and says "Zoom 110%"; F11 turns full screen on
    /// with its cue in the status strip and off again. The machine's zoom file is put back as it was.</summary>
    [AvaloniaFact]
    public async Task The_zoom_and_full_screen_keys_act_on_the_whole_window()
    {
        // The zoom file is read before the launch so the finally block can write it back; deleting
        // it inside the try starts the test from the default scale.
        string? before = File.Exists(UiZoom.DefaultPath) ? File.ReadAllText(UiZoom.DefaultPath) : null;
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            if (before is not null) File.Delete(UiZoom.DefaultPath);
            host.Prepare();
            StartTests.SignInOwner(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.Sales);
            var zoom = window.FindControl<LayoutTransformControl>("ZoomHost");
            window.KeyPress(Key.OemPlus, RawInputModifiers.Control, PhysicalKey.Equal, "+");
            // The expected scale is 0.85 × 1.1 = 0.935, compared to three decimal places. A
            // missing ZoomHost or transform reads as 0 and fails.
            Assert.Equal(0.85 * 1.1, (zoom?.LayoutTransform as ScaleTransform)?.ScaleX ?? 0, 3);
            await StartTests.Until(() => shell.AlertText == "Zoom 110%", () => shell.AlertText);
            TextBlock? cue = window.FindControl<TextBlock>("FullScreenCue");
            window.KeyPress(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
            Assert.Equal(WindowState.FullScreen, window.WindowState);
            Assert.True(cue?.IsVisible == true && cue.Text == "Full screen (F11)", "no full-screen cue: " + cue?.Text);
            window.KeyPress(Key.F11, RawInputModifiers.None, PhysicalKey.F11, null);
            Assert.NotEqual(WindowState.FullScreen, window.WindowState);
            Assert.False(cue.IsVisible);
            window.Close();
            host.Dispose();
        }
        finally
        {
            if (before is not null) File.WriteAllText(UiZoom.DefaultPath, before);
            else if (File.Exists(UiZoom.DefaultPath)) File.Delete(UiZoom.DefaultPath);
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
