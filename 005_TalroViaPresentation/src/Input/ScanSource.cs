namespace TalroVia.Presentation.Input;

/// <summary>
/// Which device a scan came from.
/// </summary>
public enum ScanSource
{
    /// <summary>A barcode scanner typing into the focused field.</summary>
    Scanner = 1,

    /// <summary>A person typing at the keyboard.</summary>
    Keyboard,
}
