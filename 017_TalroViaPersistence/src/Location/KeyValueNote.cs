using System.Globalization;
using System.IO;
using System.Text;

namespace TalroVia.Persistence.Location;

/// <summary>
/// The shared machine-local note format: one <c>key=value</c> pair per line, UTF-8, written to a
/// temporary file and moved into place so a reader never meets half a note. Keys are compared
/// ordinally; the first occurrence of a key wins.
/// </summary>
public static class KeyValueNote
{
    /// <summary>Writes the fields to <paramref name="path"/>, replacing any earlier note.</summary>
    /// <exception cref="ArgumentException">A key is empty or holds <c>=</c> or a line break, or a value holds a line break.</exception>
    public static void Write(string path, IEnumerable<KeyValuePair<string, string>> fields)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(fields);
        var text = new StringBuilder();
        foreach (var (key, value) in fields)
        {
            if (string.IsNullOrEmpty(key) || key.Contains('=') || key.AsSpan().IndexOfAny('\r', '\n') >= 0)
            {
                throw new ArgumentException(FormattableString.Invariant($"'{key}' cannot be a note key."), nameof(fields));
            }

            if ((value ?? string.Empty).AsSpan().IndexOfAny('\r', '\n') >= 0)
            {
                throw new ArgumentException(FormattableString.Invariant($"The value of '{key}' spans lines."), nameof(fields));
            }

            text.Append(key).Append('=').Append(value ?? string.Empty).Append('\n');
        }

        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The note's fields, or <c>null</c> when the file is absent or cannot be read. Lines without
    /// <c>=</c> are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string[] lines;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            lines = File.ReadAllLines(path, Encoding.UTF8);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var separator = line.IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0)
            {
                continue;
            }

            fields.TryAdd(line[..separator], line[(separator + 1)..]);
        }

        return fields;
    }

    /// <summary>An instant as the note stores it: the round-trip UTC form.</summary>
    public static string FormatInstant(DateTimeOffset instant) =>
        instant.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Parses an instant written by <see cref="FormatInstant"/>.</summary>
    public static bool TryParseInstant(string? text, out DateTimeOffset instant) =>
        DateTimeOffset.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out instant);
}
