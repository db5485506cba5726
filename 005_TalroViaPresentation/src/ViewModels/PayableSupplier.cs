using TalroVia.Application.Parties;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Finance;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>some body on the suppliers who still carries something the business owes them.</summary>
[EditionFeature(Feature.Operations)]
public sealed record PayableSupplier(
    Guid Uid,
    string Name,
    string Phone);
