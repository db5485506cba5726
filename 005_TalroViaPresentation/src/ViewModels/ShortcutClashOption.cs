/*
 * Immutable record for one choice offered when a shortcut clashes; ShowsAfter is true only when
 * AfterName is non-empty.
 */
using TalroVia.Application.Sales;

namespace TalroVia.Presentation.ViewModels;

public sealed record ShortcutClashOption(
    string Label,
    string Sub,
    string AfterName,
    IReadOnlyList<ShortcutEditCap> AfterKeys,
    bool IsSelected,
    int Index)
{
    public bool ShowsAfter => AfterName.Length > 0;
}
