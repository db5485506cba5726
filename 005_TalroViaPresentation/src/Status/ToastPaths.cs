using System.Text.RegularExpressions;

namespace TalroVia.Presentation.Status;

// Carves a file/folder path out of a sentence so only the path itself is the click-link.
// Everything AFTER the path stays in the trailing text, which lets the callers keep wording
// that names its target — "…saved to C:\…\product-images\abc.jpg. Open folder" — while the
// href is still exactly the directory.
internal static partial class ToastPaths
{
    // A Windows file → (part before path) + [link = its folder] + (part after path).
    [GeneratedRegex(@"(?<![\w])[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*?\.[A-Za-z0-9]{1,5}(?![\w\\])")]
    private static partial Regex WindowsFile();

    // A Windows folder, wherever it appears in the sentence. The lazy body + lookahead keeps
    // the match short — stopping at ". " so "…\OPEN-POS\. Open folder" never swallows
    // the wording after the sentence's own full stop, while a dot INSIDE a directory name
    // ("…\POS-Configuration.Backups\…") never truncates the match mid-name.
    [GeneratedRegex(@"(?<![\w])[A-Za-z]:\\[^\r\n""<>|?*;]*?(?=\.(?:\s|$)|$)")]
    private static partial Regex WindowsFolder();

    // A POSIX absolute path: two or more components, so a lone "/sales" doesn't read as a
    // path, and the lookbehind keeps "Close/Open" alternatives out.
    [GeneratedRegex(@"(?<![\w/:.])(?:/[^/\s""<>|?*]+){2,}")]
    private static partial Regex PosixPath();

    // Returns (label = text before the path + the basename + text after the path,
    // target = directory to open).
    // When there's no recognizable path, label is the original text and target is null.
    public static (string Label, string? Target) Split(string text)
    {
        // Order matters and the first usable match wins: the folder pattern would also match a
        // file path, so files are tried first.
        foreach (var (regex, isFile) in new[] { (WindowsFile(), true), (WindowsFolder(), false), (PosixPath(), false) })
        {
            var m = regex.Match(text);
            if (!m.Success)
                continue;
            // Trimmed punctuation is not dropped: the splice below skips only raw.Length
            // characters, so a trailing "." or ")" stays in the text after the link.
            var raw = m.Value.TrimEnd('.', ',', ':', ')', ' ');
            // A bare drive root such as "C:\" is 3 characters and gives no link.
            if (raw.Length < 4)
                continue;
            // A POSIX path whose last name carries an extension is treated as a file: its folder is
            // the target.
            var asFile = isFile || (raw[0] == '/' && System.IO.Path.HasExtension(raw));
            var normalized = raw.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            string? dir = asFile ? System.IO.Path.GetDirectoryName(normalized) : normalized;
            // Trailing separators are trimmed first, so "C:\x\y\" is labelled "y" rather than "".
            var name = asFile ? System.IO.Path.GetFileName(normalized) : System.IO.Path.GetFileName(normalized.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name))
                continue;
            // "Saved to C:\x\a.jpg. Open" becomes "Saved to a.jpg. Open", with target "C:\x".
            return (string.Concat(text.AsSpan(0, m.Index), name, text.AsSpan(m.Index + raw.Length)), dir);
        }
        return (text, null);
    }
}
