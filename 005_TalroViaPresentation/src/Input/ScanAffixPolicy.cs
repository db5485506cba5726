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

    /// <summary>
    /// The scan with the configured prefix and suffix taken off its text, each only where the text
    /// really starts or ends with it; everything else about the scan is kept.
    /// </summary>
    public ScanEvent Apply(ScanEvent scan)
    {
        var text = scan.Text ?? string.Empty;
        if (prefix.Length > 0 && text.StartsWith(prefix, StringComparison.Ordinal))
            text = text[prefix.Length..];
        if (suffix.Length > 0 && text.EndsWith(suffix, StringComparison.Ordinal))
            text = text[..^suffix.Length];
        return scan with { Text = text };
    }

    /// The pass-through default.
    public static ScanAffixPolicy None { get; } = new(null!, null!);
}
