namespace TalroVia.Presentation.Containers;

/// <summary>
/// The kind of container a piece of work opens in, from the least to the most of the screen it
/// takes (<see cref="ContainerLadder.TierFor"/> picks one).
/// </summary>
public enum ContainerTier
{
    /// <summary>A single field or a confirm, in place.</summary>
    Inline = 1,

    /// <summary>A datum disclosed inside its own cart line.</summary>
    InlineExpansion,

    /// <summary>A blocking question of a few fields.</summary>
    Dialog,

    /// <summary>A panel that leaves the screen behind it in view.</summary>
    SidePanel,

    /// <summary>The whole face, for work with no undo.</summary>
    FullScreen,
}
