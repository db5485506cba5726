namespace TalroVia.Core.Interchange;

/// <summary>
/// A dropdown over part of one column: the cells from <paramref name="FirstRow"/> to
/// <paramref name="LastRow"/> accept only what <paramref name="Formula"/> lists.
/// </summary>
/// <param name="Column">The zero-based column.</param>
/// <param name="FirstRow">The zero-based first row; row 0 is the header.</param>
/// <param name="LastRow">The zero-based last row, inclusive.</param>
/// <param name="Formula">The list: a quoted comma list (<c>"yes,no"</c>) or a range (<c>'Lists'!$A$1:$A$12</c>).</param>
public sealed record XlsxValidation(int Column, int FirstRow, int LastRow, string Formula);
