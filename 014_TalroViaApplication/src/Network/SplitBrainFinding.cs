using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// A split brain the computer can SEE: two devices on the discovery port claiming one ordinal,
/// either two masters or two secondaries.
/// </summary>
[EditionFeature(Feature.POS)]
public sealed record SplitBrainFinding(
    SplitBrainKind Kind,
    Guid DeviceUid,
    int Ordinal,
    string Name,
    IReadOnlyList<string> Addresses,
    bool InvolvesThisComputer);
