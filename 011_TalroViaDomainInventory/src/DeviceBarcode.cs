namespace TalroVia.Domain.Inventory;

/// <summary>The kinds of symbol a scanned code can come from.</summary>
public enum DeviceCodeKind
{
    /// <summary>A QR code.</summary>
    QrCode,

    /// <summary>A Data Matrix.</summary>
    DataMatrix,

    /// <summary>A Code 128.</summary>
    Code128,

    /// <summary>A Code 39.</summary>
    Code39,

    /// <summary>A GS1 DataBar.</summary>
    DataBar,

    /// <summary>A Codabar.</summary>
    Codabar,

    /// <summary>An ITF-14.</summary>
    Itf14
}

/// <summary>One code as a scanner reported it, with the kind of symbol it came from.</summary>
public readonly record struct DeviceCode(string Code, DeviceCodeKind Kind);

/// <summary>What was not readable about a reading, kept beside what was.</summary>
public readonly record struct DeviceCodeProblem(string Text, DeviceCodeProblemKind Problem);

/// <summary>
/// The kinds of problem a reading can report next to the codes that were read.
/// </summary>
public enum DeviceCodeProblemKind
{
    /// <summary>A Code 128 run of digits whose meaning is ambiguous.</summary>
    AmbiguousCode128Numeric,

    /// <summary>An ITF-14 run of digits that is not well formed.</summary>
    MalformedItf14Numeric
}

/// <summary>What a scanner turned up: the codes it read and the problems met while reading them.</summary>
public sealed record DeviceCodeParse(IReadOnlyList<DeviceCode> Codes, IReadOnlyList<DeviceCodeProblem> Problems)
{
    /// <summary>True when the reading met no problems.</summary>
    public bool IsClean => Problems.Count == 0;

    /// <summary>
    /// This flag is set only through init and is never derived from Codes. IsClean does not take it
    /// into account.
    /// </summary>
    public bool FirstCodeRepeated { get; init; }
}
