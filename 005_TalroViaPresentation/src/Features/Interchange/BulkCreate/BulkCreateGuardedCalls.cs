/*
 * Three records, each marked for the DevMode edition feature, pair a GuardVerdict with the payload
 * of one BulkCreate step: a check, a run outcome or a suggestion result.
 */
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

[EditionFeature(Feature.DevMode)]
public sealed record BulkCreateCheckCall(GuardVerdict Verdict, BulkCreateCheck Check);

[EditionFeature(Feature.DevMode)]
public sealed record BulkCreateRunCall(GuardVerdict Verdict, BulkCreateOutcome Outcome);

[EditionFeature(Feature.DevMode)]
public sealed record BulkCreateSuggestCall(GuardVerdict Verdict, BulkCreateSuggestResult Result);
