namespace TalroVia.Composition;

// Another version's label test-sheet folder (moved from ApplicationHost.StatusStrip.cs): nothing reads it, and the sheet spooler it
// stores into is defined nowhere in this program.
public sealed partial class ApplicationHost
{
    /// <summary>Where a label-printer test sheet waits when the operator has not picked a folder. Under Documents.</summary>
    private static string DefaultSheetFolder() => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
        "TalroVia",
        "Labels");

    /// <summary>Where printed test sheets are kept, so "Open folder" names the folder the sheet is in. Defaults to
    /// <see cref="DefaultSheetFolder"/>; set to the folder the operator picked.</summary>
    public string LabelSheetFolder
    {
        // Without a spooler the getter falls back to the default folder, and the setter checks the
        // value but has nowhere to store it.
        get => this.sheetSpooler?.SheetFolder ?? DefaultSheetFolder();
        set
        {
            // Null, empty or whitespace names are rejected even when no spooler exists.
            System.ArgumentException.ThrowIfNullOrWhiteSpace(value);
            if (this.sheetSpooler is not null)
            {
                this.sheetSpooler.SheetFolder = value;
            }
        }
    }
}
