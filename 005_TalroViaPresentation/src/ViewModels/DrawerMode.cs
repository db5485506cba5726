namespace TalroVia.Presentation.ViewModels;

/// <summary>How far a page's side drawer is drawn out.</summary>
public enum DrawerMode
{
    /// <summary>Not drawn; the page behind has the keyboard.</summary>
    Closed = 0,

    /// <summary>Drawn out in full: its first field takes the focus.</summary>
    FullyRevealed = 1,
}
