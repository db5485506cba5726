using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A picked logo file: its bytes, media type and name.
/// </summary>
/// <param name="Bytes">The file's contents.</param>
/// <param name="MediaType">The file's media type, such as image/png.</param>
/// <param name="FileName">The file's name.</param>
public sealed record LogoFile(byte[] Bytes, string MediaType, string FileName);

/// <summary>
/// The arguments of the routed event raised when a logo has been picked and
/// its bytes read.
/// </summary>
public sealed class LogoChosenEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Initialises a new instance of the <see cref="LogoChosenEventArgs"/> class.
    /// </summary>
    public LogoChosenEventArgs(RoutedEvent routedEvent, object source, LogoFile file)
        : base(routedEvent, source)
    {
        // The file is stored as given; its byte array is held, not copied, so later changes to
        // that array show through here.
        File = file;
    }

    /// <summary>Gets the picked file.</summary>
    public LogoFile File { get; }
}
