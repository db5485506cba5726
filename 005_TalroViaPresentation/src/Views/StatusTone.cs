namespace TalroVia.Presentation.Views;

/// <summary>
/// Which meaning a status badge carries. The tone reaches the screen as a resource key, never as a colour: a badge
/// that needed its own paint to be correct could not survive all three modes.
/// </summary>
/// <remarks>
/// <c>Info</c> is the surface tone — something to know, not something wrong; it is not here to describe every grey
/// badge.
/// </remarks>
public enum StatusTone { Neutral, Positive, Warn, Danger, Info }
