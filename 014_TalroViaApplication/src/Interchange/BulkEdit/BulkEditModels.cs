using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>One product row: either a master row (ParentUid null) or an option row
/// (ParentUid set), with its cell values, cell locks and row facts.</summary>
[EditionFeature(Feature.FeatureBulkItemEdit)]
public sealed record BulkEditRow(
    Guid ProductUid,
    Guid? ParentUid,
    int OptionCount,
    string Name,
    string VariantLabel,
    IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> Values,
    IReadOnlyDictionary<BulkEditColumnKey, BulkEditLockReason> Locks,
    BulkEditRowFacts Facts);

/// <summary>One column of the plan's column set: its key, display group, value kind and flags.</summary>
[EditionFeature(Feature.FeatureBulkItemEdit)]
public sealed record BulkEditColumnSpec(
    BulkEditColumnKey Key,
    BulkEditColumnGroup Group,
    BulkEditValueKind Kind,
    bool MayEdit,
    bool FamilyShared,
    bool Derived,
    string? QualifierTitle);

/// <summary>One choice offered to the operator.</summary>
[EditionFeature(Feature.FeatureBulkItemEdit)]
public sealed record BulkEditChoice(
    Guid? Uid,
    string? Code,
    string Title,
    string? Detail);
