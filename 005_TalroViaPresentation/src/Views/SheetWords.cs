using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The messages a sheet gives for itself, so that an owner can supply its own
/// wording without changing the sheet.
///
/// <list type="bullet">
/// <item><description><b>Changed</b>: the sheet was changed underneath the user.</description></item>
/// <item><description><b>Refused</b> and <b>Advisory</b>: the source's veto and its warning.</description></item>
/// <item><description><b>Locked</b>: the document is locked.</description></item>
/// </list>
/// </summary>
[EditionFeature(Feature.Pos)]
public sealed record SheetWords(string Changed, string Refused, string Advisory, string Locked)
{
    /// <summary>No words at all.</summary>
    public static SheetWords Empty { get; } = new(
        Changed: string.Empty,
        Refused: string.Empty,
        Advisory: string.Empty,
        Locked: string.Empty);
}
