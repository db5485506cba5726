namespace TalroVia.Application.Printing;

/// <summary>
/// How the shop's name is printed across the top of a receipt - the header style the signed-off
/// plan copy calls the Business Name Style, and what <see cref="LabelFormat"/> named a label's
/// title.
/// <para>
/// The enumerator names are stored and wired constants: a synchronized changed row carries the
/// caller's string casing, which the read side matches ignoring case into this enum, and unmatched
/// corrupt data simply wins a timestamp.
/// </para>
/// </summary>
public enum ReceiptStyle
{
    /// <summary>Text lines. Nothing is drawn as a bitmap and what prints is the shop's name exactly as stored - the receipt as it has always been.</summary>
    Minimal = 1,

    /// <summary>The name alone in a heavy bitmap font, taller in the caller's editor because a graphic row does not advance the way a text line does.</summary>
    Compact = 2,

    /// <summary>As <see cref="Compact"/>, under a dashed rule. The default.</summary>
    Standard = 3,

    /// <summary>As <see cref="Compact"/>, inside a thin double rule - what the retail specimen settled on.</summary>
    Boxed = 4,

    /// <summary>Two plain columns down the whole receipt rather than a header - the left carries the name and address, the right the receipt details and payments, and each opens its own row. The column gap is one empty column; the spare columns stay with the left because a name wrapping into four lines beside the totals wastes the column that settled the sale. A receipt whose columns come to under eight on its way is printed as <see cref="Standard"/> instead, so asking for this style never makes a sale fail. Along the way it puts the total where a customer reads it rather than at the bottom of the body.</summary>
    TaxColumn = 5,
}
