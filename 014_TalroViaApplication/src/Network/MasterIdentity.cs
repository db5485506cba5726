namespace TalroVia.Application.Network;

using System;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

/// <summary>A computer's own identity as it stands, read once and shared by whatever needs it together rather than each asking in turn.</summary>
/// <param name="BranchUid">The branch.</param>
/// <param name="Licence">The licence as it stands.</param>
/// <param name="Profile">The business as it stands.</param>
/// <param name="Directory">The computers the database knows to belong to the branch, or <see langword="null" /> for a build that does not record one.</param>
[EditionFeature(Feature.Connected)]
public sealed record MasterIdentity(Guid BranchUid, MasterLicenceRelay Licence, BusinessProfile Profile, MasterBranchDirectory? Directory = null);
