using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// Puts one document back together from its slices, refusing any slice that does not
/// belong to it.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class DocumentReassembly
{
    private readonly OplogCoordinate coordinate;
    private readonly OplogEntityKind kind;
    /// <summary>
    /// One entry per part, indexed by part number minus one; null marks a slice not yet received.
    /// </summary>
    private readonly byte[]?[] slices;
    /// <summary>
    /// The declared length of the reassembled document in bytes, checked against every slice.
    /// </summary>
    private readonly int total;

    private DocumentReassembly(OplogCoordinate coordinate, OplogEntityKind kind, int parts, int total)
    {
        this.coordinate = coordinate;
        this.kind = kind;
        this.total = total;
        slices = new byte[parts][];
    }

    /// <summary>How many slices have not arrived yet.</summary>
    public int Outstanding => slices.Count(slice => slice is null);

    /// <summary>The 1-based number of the first missing slice, or 0 when none is missing.</summary>
    public int NextWanted
    {
        get
        {
            for (int index = 0; index < slices.Length; index++)
            {
                if (slices[index] is null)
                {
                    return index + 1;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// Starts a reassembly from <paramref name="slice"/>, or refuses one whose size and
    /// part count do not agree.
    /// </summary>
    public static bool TryStart(ReplicationDocument slice, out DocumentReassembly? reassembly)
    {
        reassembly = null;
        // Parts above 64 and lengths over MaximumDocument are refused before any array is sized
        // from them, and the part count must be the one PartsOf derives from the length.
        if (!slice.IsWellFormed
            || slice.Parts > 64
            || slice.TotalLength > DocumentWire.MaximumDocument
            || DocumentWire.PartsOf(slice.TotalLength) != slice.Parts)
        {
            return false;
        }

        var started = new DocumentReassembly(slice.Coordinate, slice.Kind, slice.Parts, slice.TotalLength);
        // The starting slice goes through the same checks as every later one, so a bad first body
        // refuses the start.
        if (started.Add(slice) == DocumentReassemblyVerdict.Refused)
        {
            return false;
        }

        reassembly = started;
        return true;
    }

    /// <summary>Offers one slice; a repeated slice must match the one already held.</summary>
    public DocumentReassemblyVerdict Add(ReplicationDocument slice)
    {
        // Every slice must repeat the first slice's coordinate, kind, part count and length, so
        // slices of two documents cannot mix.
        if (!slice.IsWellFormed
            || slice.Coordinate != coordinate
            || slice.Kind != kind
            || slice.Parts != slices.Length
            || slice.TotalLength != total)
        {
            return DocumentReassemblyVerdict.Refused;
        }

        // All parts but the last are MaximumSlice long; the last holds the remainder. Example:
        // with MaximumSlice 1000 and total 2500 over 3 parts, the last is 500.
        int expectedLength = slice.Part == slices.Length
            ? total - (slices.Length - 1) * DocumentWire.MaximumSlice
            : DocumentWire.MaximumSlice;
        // A single-part document skips the length check here; TryComplete still rejects it if its
        // body does not equal total.
        if (slices.Length > 1 && slice.Body.Length != expectedLength)
        {
            return DocumentReassemblyVerdict.Refused;
        }

        // Copied so the held bytes do not depend on the caller's buffer after Add returns.
        byte[] body = slice.Body.ToArray();
        byte[]? held = slices[slice.Part - 1];
        if (held is not null)
        {
            // A repeated slice is accepted only byte for byte; a differing copy refuses rather
            // than choosing one.
            return held.AsSpan().SequenceEqual(body)
                ? Verdict()
                : DocumentReassemblyVerdict.Refused;
        }

        slices[slice.Part - 1] = body;
        return Verdict();
    }

    /// <summary>The whole document, once every slice has arrived.</summary>
    public bool TryComplete(out ReplicationDocument document)
    {
        document = default;
        if (Outstanding > 0)
        {
            return false;
        }

        var buffer = new byte[total];
        int offset = 0;
        foreach (var slice in slices)
        {
            if (slice is null || slice.Length > total - offset)
            {
                return false;
            }

            slice.CopyTo(buffer.AsSpan(offset));
            offset += slice.Length;
        }

        // Guards a single-part body whose length differs from the declared total.
        if (offset != total)
        {
            return false;
        }

        document = new ReplicationDocument(coordinate, kind, buffer);
        return true;
    }

    private DocumentReassemblyVerdict Verdict()
        => Outstanding != 0 ? DocumentReassemblyVerdict.Incomplete : DocumentReassemblyVerdict.Complete;
}
