using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What a grid row <em>is</em>, where the grid draws it -- so a family reads as a family rather than as flat rows that
/// happen to sit together, and a label that only belongs to its group is given to the group instead of repeated down
/// every row of it. Where a family gave its name out depends on which of the two units groups them into.
/// </summary>
/// <remarks>
/// Meaning rather than decoration: the head's expand mark, the member's indent, and the name a family's members lost to
/// it, are what say the same thing a VoiceOver reader hears from the hidden group wrapper. <c>FamilyHeadCollapsed</c>
/// exists for one caller -- a <c>ComposedDocumentSurface</c> family's head bank -- and keeps the indent off a head whose
/// members are hidden, which nothing on this port does.
/// </remarks>
[EditionFeature(Feature.SheetFormulaColumns)]
public enum SheetRowKind { Plain, FamilyHead, FamilyHeadCollapsed, FamilyOption, FamilyOptionLast }
