using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One unit, found by the code a label carried, answered for the named location.
///
/// A record, so the value is immutable and equality is structural.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialScanQuery(string Code, Guid LocationUid);

/// <summary>The units an enquiry covers. A record, so equality is structural.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialListQuery(Guid ProductUid, Guid LocationUid);

/// <summary>
/// The units an enquiry answered with, and whether the answer was cut off.
///
/// A record, so the value is immutable and equality is structural.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialListResult(
    IReadOnlyList<TalroVia.Domain.Inventory.Serial> Units,
    bool Truncated);

/// <summary>
/// What scanning a serial found, and where it stands.
///
/// A record, so the value is immutable and equality is structural.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialScanResult(
    TalroVia.Domain.Inventory.Serial Serial,
    SerialScanVerdict Verdict,
    SerialSaleFacts? Sale = null);
