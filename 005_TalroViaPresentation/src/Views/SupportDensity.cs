namespace TalroVia.Presentation.Views;

/// <summary>
/// How much weight the help carries on the screen it is on, and nothing more — what it <em>is</em> is the one
/// thing below.
/// </summary>
/// <remarks>
/// A switch here would put a density decision at every place the note is placed, which is the drift this type exists to stop.
/// </remarks>
public enum SupportDensity { Inline, Emphasised }
