using System.Collections.Immutable;

namespace TalroVia.Core.Input;

    /// <summary>
    /// What an <see cref="IInputRule"/> made of proposed text: is it acceptable,
    /// and if not, was it refused outright or merely accepted with a warning.
    /// </summary>
    /// <param name="Problem">What was found wrong.</param>
    /// <param name="Severity">Whether the input is refused or merely advised.</param>
    /// <param name="Limit">
    /// The bound that was exceeded, in the same unit as the rule measures.
    /// </param>
    /// <param name="Length">The length that the problem concerns, if any.</param>
    /// <seealso cref="IInputRule"/>
    /// <seealso cref="InputProblem"/>
public readonly record struct InputVerdict(
    InputProblem Problem,
    InputSeverity Severity,
    decimal? Limit = null,
    int? Length = null)
{
    /// <summary>The verdict for input that is accepted as it stands.</summary>
    public static InputVerdict Accepted { get; } = default;

    /// <summary>Whether the input is acceptable without a warning.</summary>
    public bool IsAccepted => Problem == InputProblem.None;

    /// <summary>
    /// Whether the input must be refused. Advisories return <see langword="false"/>
    /// here.
    /// </summary>
    public bool Blocks => Severity == InputSeverity.Refusal;

    /// <summary>A verdict under which the input must not be kept.</summary>
    public static InputVerdict Refuse(
        InputProblem problem,
        decimal? limit = null,
        int? length = null) =>
        new(problem, InputSeverity.Refusal, limit, length);

    /// <summary>
    /// A verdict under which the input may be kept, but a person should
    /// be asked once.
    /// </summary>
    public static InputVerdict Advise(InputProblem problem) =>
        new(problem, InputSeverity.Advisory);
}
