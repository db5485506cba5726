using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One transfer on the Transfers page.</summary>
[EditionFeature(Feature.TransferWorkflow)]
public sealed record TransferListRowViewModel(
    Guid Uid,
    string Number,
    string Route,
    string Lines,
    string Status,
    StatusTone Tone,
    string When,
    string Who,
    string Search,
    DateTimeOffset At = default);
