using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Application.Tax;
using TalroVia.Domain.Payments;

namespace TalroVia.Composition;

/// <summary>What seeding the host's reference data produced at start-up.</summary>
public sealed record HostSeedResult(
    RoleSeedResult Roles,
    UnitSeedResult Units,
    SearchIndexCheck SearchIndex,
    bool SearchRebuildStarted,
    IReadOnlyList<PaymentMethod> PaymentMethods,
    TaxSeedResult TaxGroups);
