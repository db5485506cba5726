using System;
using TalroVia.Application.Backup;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the "restore from a file" picker shows per choice, in both of its shapes: a rich row
/// that carries the history's outcome, and a plain row that carries the file name and no pill.
/// </summary>
/// <param name="record">
/// The history row behind it, or null when there is none — a file the picker was pointed at
/// directly.
/// </param>
[EditionFeature(Feature.SelfServiceBackup)]
public sealed class RestoreChoiceViewModel
{
    /// <summary>
    /// One constructor serves both row shapes. A plain file passes an empty size and pill and a
    /// null record; a history row passes all of them.
    /// </summary>
    public RestoreChoiceViewModel(
        string path,
        string when,
        string detail,
        string size,
        string pill,
        StatusTone pillTone,
        BackupRecord? record)
    {
        // Path is the one argument that is checked, because a choice with no path has nothing to
        // restore from; the strings can still be empty, which is what turns HasSize and HasPill
        // off.
        ArgumentNullException.ThrowIfNull(path);
        Path = path;
        When = when;
        Detail = detail;
        Size = size;
        Pill = pill;
        PillTone = pillTone;
        Record = record;
    }

    /// <summary>
    /// The file to restore from, and never null once the object has been built.
    /// </summary>
    public string Path { get; }
    /// <summary>
    /// Display text only, taken as given; it is not parsed back into a date.
    /// </summary>
    public string When { get; }

    /// <summary>
    /// The trigger on a history row ("Auto"/"Manual"), or the file name on a choice that has
    /// none.
    /// </summary>
    public string Detail { get; }
    /// <summary>
    /// Display text, empty when there is no size to show.
    /// </summary>
    public string Size { get; }

    /// <summary>True when there is a size to draw — the "restore from a file" column has none.</summary>
    public bool HasSize => Size.Length > 0;

    /// <summary>
    /// The outcome carried as a tone and a word, not a brush — this project names no toolkit,
    /// and the phone renders its own pill off the same outcome.
    /// </summary>
    public string Pill { get; }

    /// <summary>True when there is an outcome worth drawing — the plain file list has none.</summary>
    public bool HasPill => Pill.Length > 0;

    /// <summary>
    /// Only meaningful when HasPill is true; a plain file row still carries a tone but never draws
    /// it.
    /// </summary>
    public StatusTone PillTone { get; }

    /// <summary>The history row, or null when there is none.</summary>
    public BackupRecord? Record { get; }

    /// <summary>True for a choice with no history row behind it.</summary>
    public bool IsFile => Record is null;

    /// <summary>
    /// True for a run whose history row says its artifact is usable — the pre-selection.
    /// False for a plain file.
    /// </summary>
    public bool IsChecked => Record is { IsUsable: true };
}
