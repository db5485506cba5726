/*
 * Positional record bundling a business summary, attribution, device list and licence summary
 * under a schema version.
 */
using System.Collections.Generic;

namespace TelmeZo.Contracts;
public sealed record PartnerBusinessDetail(
    int SchemaVersion,
    PartnerBusinessSummary Business,
    PartnerAttribution Attribution,
    IReadOnlyList<PartnerDeviceSummary> Devices,
    PartnerLicenceSummary Licence);
