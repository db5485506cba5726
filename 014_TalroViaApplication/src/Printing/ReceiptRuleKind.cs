namespace TalroVia.Application.Printing;

/// <summary>
/// The rule a ruled line draws with - chosen per line by the receipt layout and carried through as
/// one byte in the block's <see cref="ReceiptBlock.Payload"/>.
/// <para>
/// The rule lives beside the other block vocabularies and not inside the renderer, because the
/// client and server mirrors compile this file verbatim and the byte kept in the payload meant a
/// different rule on each side the moment a mirror's array was pushed again.
/// </para>
/// </summary>
public enum ReceiptRuleKind
{
    /// <summary>The plain rule - a single row at body resolution.</summary>
    Line = 0,

    /// <summary>A dashed row at body resolution.</summary>
    Dashed = 1,

    /// <summary>The top row of a thin box around a block.</summary>
    BoxTop = 2,

    /// <summary>The bottom row of a thin box around a block.</summary>
    BoxBottom = 3,
}
