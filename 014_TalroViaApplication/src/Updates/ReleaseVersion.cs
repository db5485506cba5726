using System.Globalization;

namespace TalroVia.Application.Updates;

/// <summary>
/// A build's version as the update feed, the installer and the LAN compare it: three ASCII
/// number parts, an optional pre-release tag after a dash, and optional build metadata after a
/// plus sign that takes no part in the value. Two spellings of the same release (leading zeros,
/// build metadata) parse to equal values.
/// </summary>
public readonly record struct ReleaseVersion : IComparable<ReleaseVersion>
{
    private ReleaseVersion(int major, int minor, int patch, string? preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    /// <summary>The pre-release tag without its dash; null on a release.</summary>
    public string? PreRelease { get; }

    /// <summary>A published release: no pre-release tag.</summary>
    public bool IsRelease => PreRelease is null;

    public bool IsPreRelease => PreRelease is not null;

    /// <summary>
    /// Reads <paramref name="text"/>; anything but three dot-separated ASCII number parts, with an
    /// optional non-empty tag and metadata, does not parse.
    /// </summary>
    public static bool TryParse(string? text, out ReleaseVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var span = text.AsSpan().Trim();
        var plus = span.IndexOf('+');
        if (plus >= 0)
        {
            if (plus == span.Length - 1) return false;
            span = span[..plus];
        }

        string? preRelease = null;
        var dash = span.IndexOf('-');
        if (dash >= 0)
        {
            var tag = span[(dash + 1)..];
            if (tag.IsEmpty || !IsTag(tag)) return false;
            preRelease = tag.ToString();
            span = span[..dash];
        }

        Span<int> parts = stackalloc int[3];
        for (var index = 0; index < 3; index++)
        {
            var dot = span.IndexOf('.');
            var part = index < 2 ? (dot < 0 ? ReadOnlySpan<char>.Empty : span[..dot]) : span;
            if (part.IsEmpty || part.ContainsAnyExceptInRange('0', '9')
                || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out parts[index]))
                return false;
            if (index < 2) span = span[(dot + 1)..];
        }

        version = new ReleaseVersion(parts[0], parts[1], parts[2], preRelease);
        return true;
    }

    /// <summary>
    /// Release precedence: the number parts in order, then a release above any pre-release of
    /// itself, then the pre-release tags part by part (numeric parts by value, below text parts).
    /// </summary>
    public int CompareTo(ReleaseVersion other)
    {
        var order = Major.CompareTo(other.Major);
        if (order != 0) return order;
        order = Minor.CompareTo(other.Minor);
        if (order != 0) return order;
        order = Patch.CompareTo(other.Patch);
        if (order != 0) return order;

        if (PreRelease is null) return other.PreRelease is null ? 0 : 1;
        if (other.PreRelease is null) return -1;
        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    public static bool operator <(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) >= 0;

    /// <summary>The canonical spelling: <c>1.4.2</c>, or <c>1.5.0-beta.2</c>; build metadata is not kept.</summary>
    public override string ToString() =>
        PreRelease is null
            ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}")
            : string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}-{PreRelease}");

    private static bool IsTag(ReadOnlySpan<char> tag)
    {
        foreach (var part in tag.Split('.'))
        {
            var text = tag[part];
            if (text.IsEmpty) return false;
            foreach (var character in text)
            {
                if (!char.IsAsciiLetterOrDigit(character) && character != '-') return false;
            }
        }

        return true;
    }

    private static int ComparePreRelease(string left, string right)
    {
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        for (var index = 0; index < Math.Min(leftParts.Length, rightParts.Length); index++)
        {
            var leftNumeric = long.TryParse(leftParts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = long.TryParse(rightParts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            var order = (leftNumeric, rightNumeric) switch
            {
                (true, true) => leftNumber.CompareTo(rightNumber),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(leftParts[index], rightParts[index]),
            };
            if (order != 0) return order;
        }

        return leftParts.Length.CompareTo(rightParts.Length);
    }
}
