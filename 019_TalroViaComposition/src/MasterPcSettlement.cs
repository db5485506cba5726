using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// What a client writes to its own dataset the instant it settles against the
/// Master. Four statements, all of them the entitlement the Master
/// just agreed to sell.
/// </summary>
/// <remarks>
/// It lives here and not in <c>TalroVia.Application.Network</c> even though it is
/// nothing but strings and numbers. That is where it would have to go to be
/// unit-tested, because no program project references <c>TalroVia.Persistence</c>
/// and <see cref="LicenceHardState"/> writes its tables. Every table it names both
/// sides own, so keeping the statement list here leaves the boot path as the one
/// place that knows which two tables a success unlocks.
/// </remarks>
/// <param name="Master">
/// The Licence Server the row and the signing keys are filed under, and that the
/// startup chain reads them back by.
/// </param>
/// <param name="Relay">What the Master signed, and how it itemised it.</param>
/// <param name="MasterBinding">The Master's binding, restored only when a Pro Activation went with it (AC3).</param>
[EditionFeature(Feature.NetworkCoordination)]
internal sealed record MasterPcSettlement(MasterPcFound Master, MasterLicenceRelay Relay, byte[] MasterBinding);
