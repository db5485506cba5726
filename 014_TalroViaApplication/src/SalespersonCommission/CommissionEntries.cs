/*
 * One staff member's commission ledger lines and name, with HasMore set when rows were cut off.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionEntries(
    Guid StaffUid,
    string Name,
    IReadOnlyList<CommissionEntryLine> Lines,
    bool HasMore);
