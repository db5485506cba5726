using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line behind an alert, shown <c>Name</c>, then its <c>Detail</c> on a second line, with the <c>Figure</c> and an <c>Aside</c> beside it.
/// </summary>
/// <param name="Name">What it is, shown first.</param>
/// <param name="Detail">A line under the name. Empty when there is nothing to say under it.</param>
/// <param name="Figure">A count or figure for this line. Empty when there is none.</param>
/// <param name="Aside">Anything said beside the line. Empty when there is nothing.</param>
/// <param name="IsDanger">Whether this line wears the danger wash.</param>
[EditionFeature(Feature.AlertCenter)] public sealed record AlertItemLineViewModel(
    string Name,
    string Detail,
    string Figure,
    string Aside,
    bool IsDanger = false)
{
    /// <summary>Whether there is something under the name to show on a second line.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Whether there is a count or a figure for this line to show.</summary>
    public bool HasFigure => Figure.Length > 0;

    /// <summary>Whether there is anything beside the line.</summary>
    public bool HasAside => Aside.Length > 0;
}
