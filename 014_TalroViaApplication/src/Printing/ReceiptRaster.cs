using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Application.Printing;

/// <summary>
/// The printable width in dots for each paper width.
/// </summary>
public static class ReceiptRaster
{
    public static int DotsAcross(PaperWidth width) => width switch
    {
        PaperWidth.Mm58 => 384,
        PaperWidth.Mm80 => 576,
        PaperWidth.A4 => 1200,
        _ => 576,
    };
}

/// <summary>
/// A receipt line's per-line text size.
/// </summary>
/// <remarks>
/// One scale, clamped. What a line prints is the minimum of what its own setting asks for
/// and what the width has room for, so choosing the wrong size can make a line small but
/// never overflow its row (<see cref="Effective"/>).
/// </remarks>
public static class ReceiptTextSizes
{
    public const int Minimum = 1;
    public const int Maximum = 3;

    /// <summary>The columns one step of size takes.</summary>
    public const int MinimumColumns = 12;

    public static int Clamp(int size) => Math.Clamp(size, Minimum, Maximum);

    /// <summary>
    /// The largest size that still fits <paramref name="columns"/>.
    /// </summary>
    public static int Largest(int columns)
        => columns < MinimumColumns ? Minimum : Math.Clamp(columns / MinimumColumns, Minimum, Maximum);

    /// <summary>What a line asked for, cut down to what fits — and never up.</summary>
    public static int Effective(int chosen, int columns)
        => Math.Min(Clamp(chosen), Largest(columns));

    /// <summary>
    /// What a row is built for: <paramref name="columns"/> divided by the
    /// <paramref name="size"/> it prints at, never less than one.
    /// </summary>
    public static int ColumnsAt(int columns, int size)
        => Math.Max(1, columns / Math.Max(1, size));

    /// <summary>
    /// The per-line sizes a comma-delimited setting stores, one per line in reading order.
    /// A part that does not parse reads as <see cref="Minimum"/>.
    /// </summary>
    public static IReadOnlyList<int> Parse(string? stored)
        => string.IsNullOrWhiteSpace(stored)
            ? Array.Empty<int>()
            : [.. stored.Split(',')
                .Select(part => int.TryParse(part.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var size) ? Clamp(size) : Minimum)];

    /// <summary>
    /// An empty list also stores as the empty setting, since All is true for no elements.
    /// </summary>
    public static string Join(IReadOnlyList<int>? sizes)
        => sizes is null || sizes.All(size => Clamp(size) == Minimum)
            // All ones store as the empty setting, which is what an unset store holds.
            ? string.Empty
            : string.Join(',', sizes.Select(size =>
                Clamp(size).ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
