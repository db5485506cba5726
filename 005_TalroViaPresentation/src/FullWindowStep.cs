using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation;

/// <summary>
/// Marks a screen that takes the whole window: while it is shown the shell drops its chrome
/// (rail, header and status strip), as a step of onboarding, a lockout or a notice does.
/// </summary>
public static class FullWindowStep
{
    public static readonly AttachedProperty<bool> IsFullWindowProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsFullWindow", typeof(FullWindowStep));

    public static void SetIsFullWindow(Control screen, bool value) => screen.SetValue(IsFullWindowProperty, value);

    public static bool GetIsFullWindow(Control screen) => screen.GetValue(IsFullWindowProperty);
}
