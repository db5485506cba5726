using System.Globalization;
using TalroVia.Core.Capabilities;

namespace TalroVia.Core.Diagnostics;

/// <summary>
/// An identifier that links one operation's log lines and faults together, and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// <b>What this is not.</b> It is not a <see cref="TalroVia.Core.Authorization.TrustedActor"/>: a
/// correlation identifier does not say who did anything, and is not to be used to that end. It is not a
/// sale, document or payment OPS key either — those identify the work, where this identifies one of the
/// attempts to do it.
/// </para>
/// <para>
/// <b>Why it is not folded into <see cref="LogField.Sensitive(string)"/>.</b> It is not tender and it is
/// not an authentication decision. Hiding it would make it useless for the one job it has, which is to
/// let a sequence of lines be read as a sequence.
/// </para>
/// </remarks>
/// <param name="Value">The underlying identifier. <see cref="Guid.Empty"/> means unset; use <see cref="None"/>.</param>
public readonly record struct CorrelationId(Guid Value)
{
    /// <summary>The marker written where there is no correlation identifier. It is not a valid form.</summary>
    public const string NoneMarker = "-";

    /// <summary>The absent identifier.</summary>
    public static CorrelationId None => default;

    /// <summary>Whether this identifies an operation, as opposed to being <see cref="None"/>.</summary>
    public bool IsSpecified => Value != Guid.Empty;

    /// <summary>
    /// Generates a correlation identifier from the id generator seam, the same way every other
    /// id on the seam is generated. This type does not generate identifiers itself.
    /// </summary>
    /// <param name="generator">The id generator seam.</param>
    public static CorrelationId Next(IIdGenerator generator)
    {
        // A null generator fails here, by name, rather than as a null dereference inside the call.
        ArgumentNullException.ThrowIfNull(generator);
        // The generator's value is taken as it is. If it returned Guid.Empty, the result would
        // read as None and print as the marker.
        return new CorrelationId(generator.NewId());
    }

    /// <summary>The 32-character lowercase form, or <see cref="NoneMarker"/> when unset.</summary>
    public override string ToString() =>
        IsSpecified ? Value.ToString("N", CultureInfo.InvariantCulture) : NoneMarker;
}
