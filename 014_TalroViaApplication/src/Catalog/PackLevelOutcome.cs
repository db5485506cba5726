using System;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>What a pack-level step on a product did.</summary>
public readonly record struct PackLevelOutcome(
    PackLevelVerdict Verdict,
    Guid ProductUid,
    Guid PackUid = default,
    PackLevel? Level = null);
