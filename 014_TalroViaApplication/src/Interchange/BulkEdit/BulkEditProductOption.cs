using System;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// A (product, option-value) attachment — serialise-ready.
///
/// Deliberately <c>(Guid, Guid, Guid)</c> and not a <c>Domain.Catalog</c> type:
/// the Bulk Product Edit leak guard (<c>BulkEditDtoNoMoneyFieldTests</c>) fails
/// the build if any record under its file list carries a Domain namespace —
/// which would let a Repository-returned Domain aggregate reach the View
/// directly. UIDs only make the offline wire shape explicit.
/// </summary>
[EditionFeature(Feature.BulkProductEditing)]
public sealed record BulkEditProductOption(Guid ProductUid, Guid AttributeUid, Guid ValueUid);
