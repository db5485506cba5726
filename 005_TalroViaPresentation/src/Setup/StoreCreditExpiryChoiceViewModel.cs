using TalroVia.Application.Customers;

namespace TalroVia.Presentation.Setup;

/// <summary>One choice of how long store credit lasts: its kind and the name it shows.</summary>
public sealed record StoreCreditExpiryChoiceViewModel(StoreCreditExpiryKind Kind, string Name);
