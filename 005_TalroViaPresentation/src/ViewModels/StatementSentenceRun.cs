using TalroVia.Application.Customers;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One span of a statement sentence, with what it is.
/// </summary>
[EditionFeature(Feature.CounterCredit)]
public readonly record struct StatementSentenceRun(
    string Text,
    StatementRunKind Kind,
    StatementDirection Direction = default)
{
    /// <summary>True when this span should read with the amounts.</summary>
    public bool IsAmount => Kind == StatementRunKind.Amount;

    /// <summary>True when this span names someone.</summary>
    public bool IsName => Kind == StatementRunKind.Name;

    /// <summary>True when this span is the sentence's own frame.</summary>
    public bool IsPlain => Kind is StatementRunKind.Plain or StatementRunKind.Date;
}
