namespace TalroVia.Presentation.Containers;

/// <summary>
/// A <em>trait</em> of the work being opened, as distinct from the work itself — each field names something
/// that changes where a piece of work belongs, and <see cref="ContainerLadder.TierFor"/> answers with a
/// value.
/// <para>
/// This is a closed record, not an extension point.
/// </para>
/// </summary>
public sealed record ContainerRequest(
    bool IsPerCartLineDatum = false,
    bool IsIrreversible = false,
    bool NeedsTheScreenBehindIt = false,
    bool MustBeResumable = false,
    int FieldCount = 0,
    bool MustBlockUntilAnswered = false);

/// <summary>
/// Maps a <see cref="ContainerRequest"/> to the <see cref="ContainerTier"/> that must carry it.
/// </summary>
/// <remarks>
/// The traits are tested in a fixed order: a per-cart-line datum first, then irreversibility, then the need
/// for the screen behind or for resumability, and only then the field count. A request with more fields than
/// a dialog may carry goes to a side panel, and a single field that need not block stays inline.
/// </remarks>
public static class ContainerLadder
{
    /// <summary>The largest number of fields a blocking dialog may carry. More than this belongs on a side
    /// panel, which leaves the task in view.</summary>
    public const int DialogFieldCeiling = 5;

    /// <summary>Names the container a request warrants.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="request"/> names a negative number of fields.
    /// </exception>
    public static ContainerTier TierFor(ContainerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checked before any trait, so a negative count is refused even when an earlier arm would
        // have answered without it.
        if (request.FieldCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request), request.FieldCount, "A task cannot take a negative number of fields.");
        }

        // A datum the clerk supplies once per cart line is disclosed inside that line.
        if (request.IsPerCartLineDatum)
        {
            // This outranks irreversibility too: a per-line datum stays in its line even if it
            // cannot be undone.
            return ContainerTier.InlineExpansion;
        }

        // There is no undo, so the whole face answers it. This outranks every later arm.
        if (request.IsIrreversible)
        {
            return ContainerTier.FullScreen;
        }

        // The screen behind must stay visible, or the work must be resumable.
        if (request.NeedsTheScreenBehindIt || request.MustBeResumable)
        {
            // Either trait alone is enough, and both win over field count, so a many-field
            // resumable task never becomes a dialog.
            return ContainerTier.SidePanel;
        }

        // Several fields, or an answer that must block: a dialog up to its field ceiling.
        if (request.FieldCount > 1 || request.MustBlockUntilAnswered)
        {
            // The ceiling is inclusive: 5 fields is a dialog, 6 fields is a side panel.
            if (request.FieldCount <= DialogFieldCeiling)
            {
                return ContainerTier.Dialog;
            }

            // Too many fields for a dialog.
            return ContainerTier.SidePanel;
        }

        // A single field or a confirm stays inline.
        return ContainerTier.Inline;
    }
}
