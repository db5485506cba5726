namespace TalroVia.Application.Printing;

/// <summary>
/// A 1-bit raster, packed MSB-first with each row padded to a byte boundary.
///
/// <para>
/// This is the common currency of the image paths: every source is reduced
/// into it once, and the printer command builders then turn it the same way.
/// </para>
/// </summary>
public sealed class MonochromeBitmap : IEquatable<MonochromeBitmap>
{
    private readonly byte[] rows;

    /// <summary>
    /// The array is kept as given, not copied, so a caller that writes into it afterwards changes
    /// this bitmap's pixels, equality and hash.
    /// </summary>
    public MonochromeBitmap(int width, int height, byte[] packedRows)
    {
        ArgumentNullException.ThrowIfNull(packedRows);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        Width = width;
        Height = height;

        // Width 10 and height 3 give a stride of 2 and need exactly 6 bytes; a longer array is
        // refused too, not trimmed.
        var expected = BytesPerRow * height;
        if (packedRows.Length != expected)
        {
            throw new ArgumentException(
                $"A {width}x{height} bitmap packs to {expected} bytes; {packedRows.Length} were supplied.",
                nameof(packedRows));
        }

        rows = packedRows;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Row stride of the packed form. ESC/POS pads every row to a byte, so this is not negotiable.</summary>
    public int BytesPerRow => (Width + 7) / 8;

    /// <summary>The packed pixels, most significant bit first, with a set bit printing ink.</summary>
    public ReadOnlySpan<byte> PackedRows => rows;

    /// <summary>Whether pixel <paramref name="x"/> of row <paramref name="y"/> prints ink.</summary>
    public bool IsInk(int x, int y)
    {
        // Out-of-range coordinates read as page rather than throwing, so callers may probe past
        // the edges.
        if (x < 0 || y < 0 || x >= Width || y >= Height)
        {
            return false;
        }

        // Bit 7 of the row's byte is the leftmost pixel: x = 10 reads byte 1 of the row, mask 0x80
        // >> 2 = 0x20.
        return (rows[(y * BytesPerRow) + (x / 8)] & (0x80 >> (x % 8))) != 0;
    }

    /// <summary>
    /// Every pixel as this many of itself, in a straight integer scale.
    ///
    /// <para>
    /// Nearest-neighbour, never a filtered resample: 1-bit art has no greys to be smooth with.
    /// The caller owns the width accounting — a scaled ticket still has to fit the
    /// printer's print area.
    /// </para>
    /// </summary>
    public MonochromeBitmap Enlarged(int factor)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(factor, 1);
        // Factor 1 returns this same instance rather than a copy.
        if (factor == 1)
        {
            return this;
        }

        // Width times factor is plain int arithmetic, so a very large factor can overflow before
        // the constructor checks the size.
        var enlargedWidth = Width * factor;
        var enlargedHeight = Height * factor;
        var enlargedStride = (enlargedWidth + 7) / 8;
        // The fresh array starts all page, so only ink bits need setting; padding bits stay zero.
        var enlargedRows = new byte[enlargedStride * enlargedHeight];

        for (var sourceY = 0; sourceY < Height; sourceY++)
        {
            // Offset of the first output row for this source row; rows firstRepeat+stride onward
            // are filled by copying it below.
            var firstRepeat = sourceY * factor * enlargedStride;
            for (var sourceX = 0; sourceX < Width; sourceX++)
            {
                if (!IsInk(sourceX, sourceY))
                {
                    continue;
                }

                for (var repeat = 0; repeat < factor; repeat++)
                {
                    var targetX = (sourceX * factor) + repeat;
                    enlargedRows[firstRepeat + (targetX / 8)] |= (byte)(0x80 >> (targetX % 8));
                }
            }

            // An enlarged row is the same pixels `factor` times.
            for (var repeat = 1; repeat < factor; repeat++)
            {
                // This copy must run after the ink loop for this source row has finished, or the
                // duplicates would miss pixels set later.
                Array.Copy(
                    enlargedRows,
                    firstRepeat,
                    enlargedRows,
                    firstRepeat + (repeat * enlargedStride),
                    enlargedStride);
            }
        }

        return new MonochromeBitmap(enlargedWidth, enlargedHeight, enlargedRows);
    }

    public bool Equals(MonochromeBitmap? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Padding bits take part in the comparison, so two images equal pixel by pixel differ if
        // their unused trailing bits differ.
        return Width == other.Width && Height == other.Height && PackedRows.SequenceEqual(other.PackedRows);
    }

    public override bool Equals(object? obj) => Equals(obj as MonochromeBitmap);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Width);
        hash.Add(Height);
        hash.AddBytes(PackedRows);
        return hash.ToHashCode();
    }
}
