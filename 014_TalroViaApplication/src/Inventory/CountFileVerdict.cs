using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Why the file was refused. Stated apart from <see cref="Read"/> so a program calling this can save the rows
/// and the file it read, and ask the user what to change — the design's “nothing saved, nothing silently fixed,
/// and the file kept”, kept on the screen rather than swallowed.
/// </summary>
[EditionFeature(Feature.StockCount)]
public enum CountFileVerdict
{
    /// <summary>
    /// The file was read into rows.
    /// </summary>
    Read = 1,
    /// <summary>Three blank lines, or nothing at all — there is nothing to import, and that is worth saying.</summary>
    Empty,
    /// <summary>There is a file, but none of its columns is one the import recognises — the ordinary wrong choice.</summary>
    NoHeader,
    /// <summary>
    /// A quantity cell could not be parsed.
    /// </summary>
    UnreadableQuantity,
    /// <summary>
    /// A quantity cell was below zero.
    /// </summary>
    NegativeQuantity,
    /// <summary>
    /// The same code appears twice in the file.
    /// </summary>
    DuplicateCode,
    /// <summary>A count column was present but every cell in it was blank — there is nothing to count on.</summary>
    MissingCode
}
