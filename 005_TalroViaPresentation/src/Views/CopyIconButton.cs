using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A small copy affordance that changes to a check once the text has been copied,
/// or to a cross when the copy failed.
/// </summary>
public class CopyIconButton : Button
{
    /// <summary>How long the check stays before the affordance rests as a copy again.</summary>
    private static readonly TimeSpan FeedbackFor = TimeSpan.FromMilliseconds(1500);

    public static readonly StyledProperty<string?> CopyValueProperty =
        AvaloniaProperty.Register<CopyIconButton, string?>(nameof(CopyValue));

    private readonly SymbolIcon icon;

    private IDisposable? restore;

    public CopyIconButton()
    {
        icon = new SymbolIcon { Symbol = Symbol.Copy };

        Classes.Add("icon");
        Classes.Add("copy-icon");
        // Kept out of keyboard focus and tab order; it is reached by pointer only.
        Focusable = false;
        IsTabStop = false;

        icon.Bind(TextElement.FontSizeProperty, this.GetResourceObservable("BrarivanIconInline"));
        Content = icon;
    }

    public string? CopyValue
    {
        get => GetValue(CopyValueProperty);
        set => SetValue(CopyValueProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnClick()
    {
        base.OnClick();
        // Fire and forget: the click handler cannot await, and the icon feedback is set when the
        // write returns.
        _ = CopyAsync();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // A timer that outlives its tree would restore a control nobody is looking at.
        Rest();
    }

    private async Task CopyAsync()
    {
        var value = CopyValue ?? string.Empty;

        // Nothing to copy leaves the icon untouched, so no check or cross appears for an empty
        // value.
        if (value.Length is 0)
            return;

        var copied = await CopyToClipboard.WriteAsync(this, value);

        icon.Symbol = copied ? Symbol.Checkmark : Symbol.Dismiss;

        // A second click within the 1500 ms drops the pending restore, so the new feedback gets
        // its full time.
        restore?.Dispose();
        restore = DispatcherTimer.RunOnce(Rest, FeedbackFor);
    }

    private void Rest()
    {
        // Disposing here stops a pending timer when called on detach, and is harmless when called
        // by the timer itself.
        restore?.Dispose();
        restore = null;

        icon.Symbol = Symbol.Copy;
    }
}
