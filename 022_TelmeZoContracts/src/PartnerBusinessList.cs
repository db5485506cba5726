/*
 * Versioned, immutable record carrying read-only business summaries and a cursor string.
 */
using System.Collections.Generic;

namespace TelmeZo.Contracts;

public sealed record PartnerBusinessList(
    int SchemaVersion,
    IReadOnlyList<PartnerBusinessSummary> Businesses,
    string NextCursor);
