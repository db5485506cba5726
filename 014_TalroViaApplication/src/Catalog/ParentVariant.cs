using System;
using System.Collections.Generic;

namespace TalroVia.Application.Catalog;

/// <summary>One variant under a parent product, with its option words.</summary>
public sealed record ParentVariant(
    Guid Uid,
    string Name,
    string Sku,
    IReadOnlyList<string> OptionWords);

/// <summary>A parent product's active variants and how many are archived.</summary>
public sealed record ParentVariantSet(
    Guid ParentUid,
    string ParentName,
    IReadOnlyList<ParentVariant> Active,
    int ArchivedCount = 0);
