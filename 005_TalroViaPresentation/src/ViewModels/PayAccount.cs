using TalroVia.Application.Finance;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Presentation.ViewModels;

/// <summary>an account a supplier payment can be drawn from.</summary>
[EditionFeature(Feature.Operations)]
public sealed record PayAccount(Guid Uid, string Name, int Code, bool IsCash);
