using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// One band of a category cell's text.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why existing ≠ new is in the text, not in <c>Items</c>:</b> after reconciliation,
/// a category that already exists on the device and a <c>New:</c> row that names the
/// same path both carry the same <c>Uid</c> and both resolve to it — reconciliation's
/// two jobs are to stop a second copy and to stop the committor minting a second one,
/// and resolving through the same uid serves both. If the computed model's read of a
/// cell's items were authoritative, that resolution would be where the distinction died
/// for every row that partially refused, and reconciliation would be a promise the rest
/// of the path keeps only some of the time.
/// </para>
/// <para>
/// Classification happens before reconciliation and is this text's alone: the model's
/// <c>Items</c> are built by the same code reconciliation substitutes into — the one
/// builds the items, the other corrects them, so the file's reading and the committed
/// membership cannot drift apart — and reconciliation occasionally declines to correct
/// (ambiguous spelling, trailing empty levels), leaving items that do not name what is
/// written. Reassembling the joined path from those items would have reassembled the
/// declined reading and filed the header into the product — written text laundered into
/// certainty, which the classification work exists to prevent and the parse fuzz caught.
/// </para>
/// <para>
/// <b>Why every band is classified rather than only the paths:</b> reconciliation has no
/// uid to resolve a <c>Draft:</c> or <c>Missing:</c> row to, so it resolves them by
/// joined-path text — correcting existing ones and declining for new ones. A band left
/// unclassified makes a parent's <c>New:</c> display and its childrens' <c>Draft:</c>
/// display identical strings while meaning categories that already exist and ones that
/// do not; and when the parent band is the sibling that declined, the identical strings
/// also carry different verdicts (resolved versus declined) for the displayed path to
/// split on.
/// </para>
/// </remarks>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditCategoryText(
    BulkEditCategoryTextKind Kind,
    Guid? Uid,
    string Path,
    BulkEditRefusalReason? Reason);
