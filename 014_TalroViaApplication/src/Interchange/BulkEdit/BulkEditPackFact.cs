using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// One pack level a row's piece takes, snapshotted the way <see cref="BulkEditSupplierFact"/>
/// snapshots a supplier's Code and Name. A pack level is archived, never deleted, and erasing its name
/// here would strand its row on a qualifier with no <see cref="BulkEditColumn.PackSize"/> column to
/// edit and nothing printed for it in a warning.
/// </summary>
/// <param name="PackUid">The level's aggregate id.</param>
/// <param name="Qualifier">
/// The stable half of the qualified single-level pack keys — derived from the unit code, not the
/// level's id, so a level re-created with the same code keys the same cell.
/// </param>
/// <param name="UnitCode">The pack's unit — the column heading and the warning.</param>
/// <param name="UnitName">The pack's unit's display name.</param>
/// <param name="Factor">Pieces in one pack.</param>
/// <param name="IsSold">Whether the pack is on sale.</param>
/// <param name="SellPrice">The pack's current list price; absent for an unpriced pack.</param>
/// <param name="InUse">
/// A row already holds a uom for this pack — a sale, a purchase, an opening balance, a recipe — so the
/// level cannot be archived underneath it.
/// </param>
/// <remarks>
/// A pack whose unit is archived is already gone from the page: the editor filters a row's packs to
/// live ones, so an archived pack arrives absent.
/// </remarks>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditPackFact(
    Guid PackUid,
    Guid Qualifier,
    string UnitCode,
    string UnitName,
    long Factor,
    bool IsSold,
    Money? SellPrice,
    bool InUse = false
);
