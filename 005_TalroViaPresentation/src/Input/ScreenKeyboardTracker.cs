namespace TalroVia.Presentation.Input;

/// <summary>
/// Remembers which screen a keyboard was last pulled up over, so the same one is not pulled
/// up again when that screen re-renders under it.
/// </summary>
public sealed class ScreenKeyboardTracker
{
    // A weak table rather than remembering one screen: it never holds a screen alive.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, System.Runtime.CompilerServices.StrongBox<int>> drawnAt = new();

    /// <summary>
    /// Whether the keyboard's shape last changed after this screen was last drawn over.
    /// </summary>
    public bool NeedsRefresh(object model, int keyboardVersion)
    {
        // A null model throws.
        System.ArgumentNullException.ThrowIfNull(model);

        if (!drawnAt.TryGetValue(model, out var box))
        {
            // The first time a screen is seen, its version is recorded and no refresh is reported.
            drawnAt.Add(model, new System.Runtime.CompilerServices.StrongBox<int>(keyboardVersion));
            return false;
        }

        if (box.Value == keyboardVersion)
        {
            return false;
        }

        // Any different version counts, whether higher or lower. Storing it means a repeat call
        // with the same version returns false.
        box.Value = keyboardVersion;
        return true;
    }
}
