using System.Collections.Generic;

namespace TalroVia.Application.Sales;

/// <summary>
/// Which obscuring screens are open, in the order they were opened.
/// </summary>
public sealed class OverlayLayers
{
    /// <summary>
    /// Kept in opening order with no duplicates; the last entry is the front-most screen.
    /// </summary>
    private readonly List<SalesOverlayKind> open = new();

    /// <summary>Number of open screens.</summary>
    public int Depth => open.Count;

    /// <summary>The front-most open screen, or <see langword="null"/> when none is open.</summary>
    public SalesOverlayKind? Top => open.Count == 0 ? null : open[open.Count - 1];

    /// <summary>Shows the overlay at the front, bringing it forward if already open.</summary>
    public void Open(SalesOverlayKind kind)
    {
        // Removing first keeps each kind in the list once, so reopening moves it to the front and
        // one Close or Escape fully hides it.
        open.Remove(kind);
        open.Add(kind);
    }

    /// <summary>Whether the overlay is open.</summary>
    public bool Contains(SalesOverlayKind kind) => open.Contains(kind);

    /// <summary>Hides the overlay if it is open. Returns whether it was.</summary>
    public bool Close(SalesOverlayKind kind) => open.Remove(kind);

    /// <summary>Closes the front overlay or reports that there is none.</summary>
    public EscapeOutcome Escape()
    {
        // With nothing open, Escape closes nothing and hands focus back to the entry field.
        if (open.Count == 0)
        {
            return EscapeOutcome.FocusReturnedToEntry;
        }

        open.RemoveAt(open.Count - 1);
        return EscapeOutcome.ClosedOneLayer;
    }
}
