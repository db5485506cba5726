namespace TalroVia.Presentation.Input;
/// Owns scan affixes.
public sealed class ScanAffixPolicy
{
    private readonly string prefix;
    private readonly string suffix;

    public ScanAffixPolicy(string prefix, string suffix)
    { this.prefix = prefix ?? string.Empty; this.suffix = suffix ?? string.Empty; }

    /// <summary>
    /// Null arguments become empty strings, so this is true for None.
    /// </summary>
    public bool IsEmpty => prefix.Length == 0 && suffix.Length == 0;

    /// The pass-through default.
    public static ScanAffixPolicy None { get; } = new(null!, null!);
}
