using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the device detail pane puts on the clipboard: the text is composed apart
/// from the copy itself
/// </summary>
[EditionFeature(Feature.CreateCustomer)]
internal static class DeviceDetailsText
{
    /// <summary>
    /// The passport's own rows plus the numbers under them, one line per cell. A cell
    /// whose caption the passport already prints is not printed twice
    /// </summary>
    internal static string Compose(
        string heading,
        IEnumerable<DeviceStripCell> strip,
        IReadOnlyList<(string Label, string Value)> passport)
    {
        ArgumentNullException.ThrowIfNull(heading);
        ArgumentNullException.ThrowIfNull(strip);
        ArgumentNullException.ThrowIfNull(passport);
        var lines = new List<string>();
        if (heading.Length > 0) { lines.Add(heading); }
        // The comparison ignores case, so a strip cell whose caption differs from a passport label
        // only in case is still skipped.
        var taken = new HashSet<string>(passport.Select(line => line.Label), StringComparer.OrdinalIgnoreCase);
        foreach (var cell in strip)
        {
            if (taken.Contains(cell.Caption)) { continue; }
            // Empty parts are dropped so no stray separators appear; a cell with none left still
            // prints its caption and a colon.
            var parts = new[] { cell.Value, cell.Small, cell.Tag }.Where(part => part.Length > 0);
            lines.Add($"{cell.Caption}: {string.Join(" · ", parts)}");
        }
        // The passport rows follow the strip lines, in the order they were given.
        lines.AddRange(passport.Select(line => $"{line.Label}: {line.Value}"));
        return string.Join('\n', lines);
    }

    internal static async Task CopyAsync(string text, Func<string, Task<bool>> write, INotifier notifier, ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(localiser);
        // Empty text is neither written nor reported, so the user gets no notice at all.
        if (text.Length == 0) { return; }
        // The writer reports its own success, and a false result shows a warning instead of the
        // done message.
        if (await write(text).ConfigureAwait(true))
        {
            notifier.Info(localiser.Text(DeviceScreenStringKeys.CopyDetailsDone));
        }
        else
        {
            notifier.Warning(localiser.Text(DeviceScreenStringKeys.CopyDetailsFailed));
        }
    }
}
