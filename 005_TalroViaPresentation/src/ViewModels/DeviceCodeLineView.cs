using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of output in the Device-Code dialog. Carries both the printable text
/// and a flag marking whether the line reports a problem.
/// </summary>
[EditionFeature(Feature.DeviceActivation)]
public sealed record DeviceCodeLineView(string Text, bool IsProblem)
{
    /// <summary>Convenience inverse of <see cref="IsProblem"/> for layout bindings.</summary>
    public bool IsGood => !IsProblem;
}
