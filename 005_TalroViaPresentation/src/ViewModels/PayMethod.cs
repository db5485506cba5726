using TalroVia.Application.Finance;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Presentation.ViewModels;

/// <summary>one way of paying a supplier: the account code it is booked to, and whether it is cash or a cheque.</summary>
[EditionFeature(Feature.Operations)]
public sealed record PayMethod(string Name, int AccountCode, bool IsCash, bool IsCheque);
