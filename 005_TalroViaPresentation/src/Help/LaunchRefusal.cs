namespace TalroVia.Presentation.Help;

/// <summary>
/// Why a link is not handed to the computer (<see cref="IExternalLauncher.Classify"/>).
/// </summary>
public enum LaunchRefusal
{
    /// <summary>Nothing stands in the way.</summary>
    None = 0,

    /// <summary>The link's scheme is not one the product opens.</summary>
    SchemeNotPermitted,

    /// <summary>There is no window to hand the link over from.</summary>
    NoHandler,
}
