using TalroVia.Application.Numbering;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Numbering;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One numbered document on the Numbers page: its name, what it counts across, the number it gives
/// next and the one it gave last, and whether the open editor has marked it.
/// </summary>
[EditionFeature(Feature.NumberingEditor)]
public sealed class NumberingSeriesRowViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly NumberingSeriesPreview preview;
    private readonly long? givenNext;

    /// <param name="givenNext">The next number as the series last gave one, where a "next number" save has moved it since.</param>
    public NumberingSeriesRowViewModel(ILocaliser localiser, IValueFormatter formatter, NumberingSeriesPreview preview, long? givenNext = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(preview);
        this.localiser = localiser;
        this.formatter = formatter;
        this.preview = preview;
        this.givenNext = givenNext;
        Group = NumberingGroups.For(preview.Definition.DocumentType);
        Resolve();
    }

    /// <summary>The stored series this row shows.</summary>
    public NumberingSeriesDefinition Definition => preview.Definition;

    public Guid SeriesUid => preview.Definition.Uid;

    public NumberingGroup Group { get; }

    /// <summary>Whether the series builds and is in use, so it can be checked for gaps.</summary>
    public bool IsConfigured => preview.Fault == NumberingSeriesFault.None && preview.Definition.IsActive;

    /// <summary>The counter value the series gives next, or null when it cannot give one.</summary>
    public long? NextCounter => preview.NextNumber;

    /// <summary>The document's name, in the current language.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>What the series counts across: the branch or one register.</summary>
    public string Scope { get; private set; } = string.Empty;

    /// <summary>The document number the series gives next, or why it cannot give one.</summary>
    public string NextNumber { get; private set; } = string.Empty;

    /// <summary>The counter the series gave last, or "none yet".</summary>
    public string LastGiven { get; private set; } = string.Empty;

    /// <summary>Whether this row is the one open in the editor.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The number the open draft would give, when it differs from the saved one.</summary>
    public string DraftLine { get; private set; } = string.Empty;

    public bool HasDraftLine => DraftLine.Length > 0;

    /// <summary>Whether the row is held back because another row has unsaved edits.</summary>
    public bool IsDimmed { get; private set; }

    /// <summary>Marks the row open or not, with the draft's example line, and dims it while another row is dirty.</summary>
    public void Mark(bool open, string line, bool dimmed)
    {
        line ??= string.Empty;
        if (IsOpen == open && IsDimmed == dimmed && string.Equals(DraftLine, line, StringComparison.Ordinal))
        {
            return;
        }

        IsOpen = open;
        DraftLine = line;
        IsDimmed = dimmed;
        Notify(nameof(IsOpen));
        Notify(nameof(DraftLine));
        Notify(nameof(HasDraftLine));
        Notify(nameof(IsDimmed));
    }

    protected override void Resolve()
    {
        var definition = preview.Definition;
        Name = DocumentName(localiser, definition.DocumentType);
        Scope = localiser.Text(definition.IsRegisterScoped ? NumberingStringKeys.ScopeRegister : NumberingStringKeys.ScopeBranch);
        NextNumber = preview.Fault != NumberingSeriesFault.None
            ? localiser.Text(NumberingStringKeys.Fault(preview.Fault))
            : DocumentNumberText.Isolate(preview.NextDocumentNumber);
        // The last counter given is one step behind the next, and only once the series has given
        // anything at all.
        LastGiven = preview.HasAllocated && (givenNext ?? preview.NextNumber) is { } next && next - definition.Increment >= definition.StartingNumber
            ? formatter.Count(next - definition.Increment)
            : localiser.Text(SetupNumberingStringKeys.NoneYet);
    }

    /// <summary>The document's name; a type the catalogue has no words for is named by the page title.</summary>
    internal static string DocumentName(ILocaliser localiser, NumberedDocumentType documentType)
    {
        try
        {
            return localiser.Text(NumberingStringKeys.DocumentType(documentType));
        }
        catch (ArgumentOutOfRangeException)
        {
            return localiser.Text(NumberingStringKeys.Title);
        }
    }
}
