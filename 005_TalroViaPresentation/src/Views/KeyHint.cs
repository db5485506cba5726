using Avalonia;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Views;

/// <summary>A keycap and the word for what it does.</summary>
public sealed class KeyHint : TemplatedControl
{
    /// <summary>
    /// The keycap text; the template decides how an empty key is shown.
    /// </summary>
    public static readonly StyledProperty<string?> KeyProperty =
        AvaloniaProperty.Register<KeyHint, string?>(nameof(Key));

    /// <summary>
    /// An optional second keycap, for hints that take two keys.
    /// </summary>
    public static readonly StyledProperty<string?> SecondKeyProperty =
        AvaloniaProperty.Register<KeyHint, string?>(nameof(SecondKey));

    /// <summary>
    /// The word that says what the key does, shown beside the keycap.
    /// </summary>
    public static readonly StyledProperty<string?> WordProperty =
        AvaloniaProperty.Register<KeyHint, string?>(nameof(Word));

    public string? Key
    {
        get => GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string? SecondKey
    {
        get => GetValue(SecondKeyProperty);
        set => SetValue(SecondKeyProperty, value);
    }

    public string? Word
    {
        get => GetValue(WordProperty);
        set => SetValue(WordProperty, value);
    }
}
