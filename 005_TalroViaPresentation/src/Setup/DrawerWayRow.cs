using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One row of the read-only view of the till drawer's wiring: a way of
/// opening the drawer, whether it opens on this machine, its status with a
/// tone, and an optional note.
/// </summary>
public sealed record DrawerWayRow(
    string Name,
    bool Opens,
    string Status,
    StatusTone Tone,
    string Note)
{
    /// <summary>
    /// Whether there is anything worth saying beyond <see cref="Opens"/>.
    /// </summary>
    public bool HasNote => Note.Length > 0;
}
