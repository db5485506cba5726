namespace TalroVia.Core.Input;

/// <summary>
/// How heavily an <see cref="InputVerdict"/> weighs: advice the person may pass, or a refusal that
/// keeps the value from being committed.
/// </summary>
/// <remarks>
/// <see cref="Advisory"/> is the default, so <see cref="InputVerdict.Accepted"/> never blocks. The
/// names after the two are the same weights under the names particular screens give them.
/// </remarks>
public enum InputSeverity
{
    /// <summary>The value may be kept; a person is told once.</summary>
    Advisory = 0,

    /// <summary>The value must not be kept.</summary>
    Refusal = 1,

    /// <summary>Advice: a warning.</summary>
    Warning = Advisory,

    /// <summary>Advice: a caution.</summary>
    Caution = Advisory,

    /// <summary>Advice: take care.</summary>
    Careful = Advisory,

    /// <summary>A refusal.</summary>
    Refused = Refusal,

    /// <summary>A refusal that blocks the form.</summary>
    Blocking = Refusal,

    /// <summary>A refusal: an error.</summary>
    Error = Refusal,

    /// <summary>A refusal: a problem.</summary>
    Problem = Refusal,

    /// <summary>A refusal: the value is required.</summary>
    Required = Refusal,
}
