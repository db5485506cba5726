namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The words a copyable value offers: the short "Copy" on its button and the longer name that says what is
/// copied, for screen readers and the tooltip.
/// </summary>
public sealed record CopyCaptions(string Copy, string CopyValue);
