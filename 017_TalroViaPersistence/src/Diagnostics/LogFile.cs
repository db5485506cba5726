using System.IO;
using System.Text;

namespace TalroVia.Persistence.Diagnostics;

/// <summary>
/// The size-rotated log file: lines are appended to <c>talrovia.log</c> in the log folder, and
/// once it reaches the size limit it becomes <c>talrovia.1.log</c> (replacing the previous one), so
/// the logs never hold more than twice the limit.
/// </summary>
public sealed class LogFile
{
    /// <summary>The file being written.</summary>
    public const string CurrentName = "talrovia.log";

    /// <summary>The one rotated predecessor.</summary>
    public const string RotatedName = "talrovia.1.log";

    private readonly Lock gate = new();

    /// <summary>A log file in <paramref name="folder"/> rotating at <paramref name="maximumBytes"/>.</summary>
    public LogFile(string folder, long maximumBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        Folder = folder;
        MaximumBytes = maximumBytes;
    }

    /// <summary>The log folder.</summary>
    public string Folder { get; }

    /// <summary>The size at which the current file rotates.</summary>
    public long MaximumBytes { get; }

    /// <summary>The current file's path.</summary>
    public string CurrentPath => Path.Combine(Folder, CurrentName);

    /// <summary>Appends one line, rotating first when the current file has reached the limit.</summary>
    public void Append(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        lock (gate)
        {
            Directory.CreateDirectory(Folder);
            var current = new FileInfo(CurrentPath);
            if (current.Exists && current.Length >= MaximumBytes)
            {
                File.Move(CurrentPath, Path.Combine(Folder, RotatedName), overwrite: true);
            }

            File.AppendAllText(CurrentPath, line + Environment.NewLine, Encoding.UTF8);
        }
    }
}
