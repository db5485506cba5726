namespace TalroVia.Presentation.Keyboard;

/// <summary>
/// A screen's view model that names the page shortcuts it answers, so the key route
/// hands exactly those chords to the page.
/// </summary>
public interface IKeyboardScreen
{
    /// <summary>The commands this screen answers, and the live map they match against.</summary>
    PageKeys PageKeys { get; }
}
