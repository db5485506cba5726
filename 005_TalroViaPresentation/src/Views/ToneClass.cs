using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>Keeps one style class on a control named after a tone value (Positive → "positive"), swapping the old one out.</summary>
internal static class ToneClass
{
    public static void Swap(Classes classes, object? old, object? tone)
    {
        if (old?.ToString() is { Length: > 0 } before)
        {
            classes.Remove(before.ToLowerInvariant());
        }

        if (tone?.ToString() is { Length: > 0 } after)
        {
            classes.Add(after.ToLowerInvariant());
        }
    }
}
