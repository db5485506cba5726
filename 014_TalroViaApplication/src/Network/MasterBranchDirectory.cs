using System.Buffers.Binary;
using TalroVia.Application.Licensing;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Network;

/// <summary>What a master delivers to a branch it admits: that branch and its shops, so a newly
/// created branch's shops exist locally before its live feed opens.</summary>
[EditionFeature(Feature.PosTerminalServer)]
public sealed record MasterBranchDirectory(Branch Branch, IReadOnlyList<Location> Locations);
