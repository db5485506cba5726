using System.Collections.ObjectModel;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The first step: which shape to print on the user's paper.
/// This step owns the shape tiles — every offered one answering
/// (for the sample) with its drawing, every said-nothing-fits one
/// with its whole reason.
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed class FormatStepViewModel : LocalisedViewModel
{
    private readonly DesignsServices services;
    private readonly DesignsWords words;
    private LabelStock? stock;
    private FormatTileViewModel? selected;
    /// <summary>
    /// Counts redraws; each redraw takes a new value and an answer whose value is no longer current
    /// is dropped.
    /// </summary>
    private int generation;
    /// <summary>
    /// Until BeginAsync supplies the device, drawings assume 203 dots per inch.
    /// </summary>
    private LabelDeviceFacts device = new(203, string.Empty, false);

    public FormatStepViewModel(
        DesignsServices services, DesignsWords words, PreviewSamples samples)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(samples);
        this.services = services;
        this.words = words;
        Samples = samples;
        Tiles = new ObservableCollection<FormatTileViewModel>();
    }

    /// <summary>Fires when the selection actually changes.</summary>
    public event EventHandler? SelectionChanged;

    public PreviewSamples Samples { get; }

    public string SampleNote => words.Text(
        BarcodeLabelsDesignsStringKeys.SampleNote);

    public ObservableCollection<FormatTileViewModel> Tiles { get; }

    /// <summary>The paper the tiles measure against.</summary>
    public LabelStock? Stock => stock;

    /// <summary>The chosen tile (null until an offered tile is chosen).</summary>
    public FormatTileViewModel? SelectedTile
    {
        get => selected;
        set
        {
            // A null, repeated or nothing-fits choice is ignored, so the selection only ever holds
            // an offered tile and the event fires only on a real change.
            if (value is null || ReferenceEquals(value, selected) || !value.IsOffered)
                return;
            selected = value;
            Notify(nameof(SelectedTile));
            Notify(nameof(CanNext));
            Notify(nameof(NextDisabledReason));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The chosen format.</summary>
    public LabelFormat? SelectedFormat => selected?.Format;

    /// <summary>True when an offered tile is chosen.</summary>
    public bool CanNext => selected is { IsOffered: true };

    public string NextDisabledReason => CanNext
        ? string.Empty
        : words.Text(BarcodeLabelsDesignsStringKeys.FormatPickOne);

    public string SubLine => words.Text(
        BarcodeLabelsDesignsStringKeys.FormatSub,
        ("count", words.Formatter.Count(LabelFormats.InOrder.Count)));

    public string PaperSize => stock is null ? string.Empty : words.SizeMm(stock);

    public string PaperName => stock is null
        ? string.Empty
        : stock.Kind == LabelStockKind.Custom
            ? words.Text(BarcodeLabelsDesignsStringKeys.CardYourSize)
            : words.StockName(stock);

    public string ChangeText => words.Text(
        BarcodeLabelsDesignsStringKeys.ButtonChange);

    /// <summary>
    /// Entry: a fresh tile for every format, then drawing. The
    /// preselected offered format is chosen, else Classic, else the
    /// first offered one.
    /// </summary>
    public async Task BeginAsync(
        LabelStock paper,
        LabelDeviceFacts deviceFacts,
        LabelFormat? preselect)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(deviceFacts);
        stock = paper;
        device = deviceFacts;
        selected = null;
        // Old tiles belong to the previous paper, so all are replaced rather than updated.
        Tiles.Clear();
        foreach (var info in LabelFormatCatalogue.All)
            Tiles.Add(new FormatTileViewModel(words, info.Format, paper));
        Notify(string.Empty);
        // Tiles only know whether they are offered after drawing, so the choice waits for the
        // redraw; continuing on the captured context keeps tile changes on the UI thread.
        await RedrawAsync().ConfigureAwait(true);
        var wanted = preselect is { } chosen
            ? Tiles.FirstOrDefault(tile => tile.Format == chosen && tile.IsOffered)
            : null;
        // If no tile is offered, first is null and the setter ignores it, leaving nothing chosen
        // and Next disabled.
        var first = wanted
            ?? Tiles.FirstOrDefault(tile => tile.Format == LabelFormat.Classic && tile.IsOffered)
            ?? Tiles.FirstOrDefault(tile => tile.IsOffered);
        // Bind-free initial choice: set the field, then announce.
        selected = null;
        // The setter raises its notifications and SelectionChanged; the two below repeat the Next
        // state for the case where the setter returned early.
        SelectedTile = first;
        Notify(nameof(CanNext));
        Notify(nameof(NextDisabledReason));
    }

    /// <summary>
    /// Recomposes and redraws every shape for the chosen paper — one
    /// shared composer and output for all — off the UI thread;
    /// generation-checked so an answer for a replaced paper is
    /// dropped.
    /// </summary>
    public async Task RedrawAsync()
    {
        // Without paper or a sample set there is nothing to draw, and tiles stay undrawn.
        if (stock is null || Samples.Set is not { } samples)
            return;
        var generation = ++this.generation;
        // Fields are copied before leaving the UI thread so the background work sees one
        // consistent paper, device and format list even if BeginAsync runs again meanwhile.
        var paper = stock;
        var facts = device;
        var work = services;
        var formats = Tiles.Select(tile => tile.Format).ToArray();
        var all = await Task.Run(() =>
        {
            // One composer and one output serve every format in this pass.
            var composer = work.NewComposer();
            // A roll for plain paper, a pre-cut layout for a pack.
            var output = LabelDesignDrawing.OutputFor(paper, facts.DotsPerInch);
            var drawings = new List<LabelDrawing>();
            // Every shape uses its format's defaults and its own sample subject.
            foreach (var format in formats)
            {
                var request = LabelDesignDrawing.RequestFor(
                    format, paper, LabelFormatCatalogue.DefaultChoices(format),
                    samples.For(format).Subject);
                drawings.Add(LabelDesignDrawing.Draw(composer, request, output));
            }
            return (IReadOnlyList<LabelDrawing>)drawings;
        }).ConfigureAwait(true);
        // A newer redraw has started since this one, for instance for different paper, so this
        // answer is stale and must not touch the current tiles.
        if (generation != this.generation)
            return;
        // Drawings are in the same order as the formats taken from Tiles; the bound on both counts
        // keeps a changed tile list from indexing past either.
        for (var index = 0; index < Tiles.Count && index < all.Count; index++)
        {
            var drawing = all[index];
            Tiles[index].Show(drawing);
        }

        // A redraw can turn the chosen shape unprintable; the selection is cleared here directly,
        // since the setter ignores null.
        if (selected is { IsOffered: false })
        {
            selected = null;
            Notify(nameof(SelectedTile));
            Notify(nameof(CanNext));
            Notify(nameof(NextDisabledReason));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void Resolve()
    {
    }
}

/// <summary>One shape's drawing answer: the picture (null when nothing
/// fits) and the plain explanation facts.</summary>
[EditionFeature(Feature.Labels)]
public sealed record LabelDrawing(
    LabelPicturePlan? Plan,
    LabelExplanation Explanation)
{
    /// <summary>True when the shape is offered.</summary>
    public bool IsOffered => Plan is not null;

    /// <summary>The rendered bitmap of the picture. Nothing-fits has none.
    /// </summary>
    public MonochromeBitmap? Artwork => Plan is { } plan
        ? LabelRasteriser.Render(plan.Plan, plan.RightToLeft)
        : null;
}
