using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The "Add a size" dialog of the designs page: a custom label size's name, width, height, labels
/// across and the gap between labels, how the printer finds each label, what fits on it, and saving it
/// as a new paper size.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class AddSizeViewModel : LocalisedViewModel
{
    /// <summary>The smallest and largest side the stock register takes, in millimetres.</summary>
    private const int MinimumMillimetres = 10;
    private const int MaximumMillimetres = 500;

    private readonly DesignsServices services;
    private readonly DesignsWords words;
    private readonly LabelDeviceFacts device;
    private readonly LabelPreviewSampleSet samples;
    private string name = string.Empty;
    private string widthText = string.Empty;
    private string heightText = string.Empty;
    private string acrossText = "1";
    private string gapText = "3";
    private LabelMediaMark mark = LabelMediaMark.Gap;
    private string refusal = string.Empty;
    private bool saving;
    private IReadOnlyList<FitRowViewModel> fits = [];

    /// <summary>Builds the dialog for the current printer and its sample products.</summary>
    public AddSizeViewModel(DesignsServices services, DesignsWords words, LabelDeviceFacts device, LabelPreviewSampleSet samples)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(samples);
        this.services = services;
        this.words = words;
        this.device = device;
        this.samples = samples;
        Resolve();
    }

    /// <summary>Raised when the dialog asks to close without saving.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised with the new size's uid once it is saved.</summary>
    public event EventHandler<Guid>? Saved;

    /// <summary>The dialog's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The field labels.</summary>
    public string NameLabel { get; private set; } = string.Empty;
    /// <summary>The width field's label.</summary>
    public string WidthLabel { get; private set; } = string.Empty;
    /// <summary>The height field's label.</summary>
    public string HeightLabel { get; private set; } = string.Empty;
    /// <summary>The labels-across field's label.</summary>
    public string AcrossLabel { get; private set; } = string.Empty;
    /// <summary>The gap field's label.</summary>
    public string GapLabel { get; private set; } = string.Empty;
    /// <summary>The heading over what fits on the size.</summary>
    public string FitsHeading { get; private set; } = string.Empty;

    /// <summary>The new size's name.</summary>
    public string Name
    {
        get => name;
        set => Set(ref name, value ?? string.Empty, nameof(Name));
    }

    /// <summary>The width as typed, in millimetres.</summary>
    public string WidthText
    {
        get => widthText;
        set => Set(ref widthText, value ?? string.Empty, nameof(WidthText));
    }

    /// <summary>The height as typed, in millimetres.</summary>
    public string HeightText
    {
        get => heightText;
        set => Set(ref heightText, value ?? string.Empty, nameof(HeightText));
    }

    /// <summary>How many labels sit side by side, as typed.</summary>
    public string AcrossText
    {
        get => acrossText;
        set => Set(ref acrossText, value ?? string.Empty, nameof(AcrossText));
    }

    /// <summary>The gap between labels as typed, in millimetres.</summary>
    public string GapText
    {
        get => gapText;
        set => Set(ref gapText, value ?? string.Empty, nameof(GapText));
    }

    /// <summary>How the printer finds each label: by the gap, a black mark, or not at all (continuous).</summary>
    public LabelMediaMark Mark
    {
        get => mark;
        set => Set(ref mark, value, nameof(Mark));
    }

    /// <summary>The marks offered, each with its words.</summary>
    public IReadOnlyList<DesignChoice> Marks { get; private set; } = [];

    /// <summary>The chosen mark as a list entry.</summary>
    public DesignChoice? SelectedMark
    {
        get => Marks.FirstOrDefault(choice => choice.Value == (int)mark);
        set
        {
            if (value is not null)
            {
                Mark = (LabelMediaMark)value.Value;
            }
        }
    }

    /// <summary>The hint under the marks: what the chosen one needs of the printer.</summary>
    public string MarkHint => mark switch
    {
        LabelMediaMark.Gap => words.Text(BarcodeLabelsDesignsStringKeys.AddGapHint),
        LabelMediaMark.BlackMark when device.PrinterName.Length == 0 => words.Text(BarcodeLabelsDesignsStringKeys.AddBlackNoPrinter),
        LabelMediaMark.BlackMark when !device.CanSenseBlackMark => words.Text(BarcodeLabelsDesignsStringKeys.AddBlackNoSensor),
        LabelMediaMark.BlackMark => words.Text(BarcodeLabelsDesignsStringKeys.AddBlackHint),
        _ => string.Empty,
    };

    /// <summary>What fits on the size as typed: the barcode, the short code, the QR code and the formats.</summary>
    public IReadOnlyList<FitRowViewModel> Fits => fits;

    /// <summary>Why the size can't be saved as typed; empty when it can.</summary>
    public string Refusal => refusal;

    /// <summary>Whether <see cref="Refusal"/> says anything.</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether the size as typed may be saved now.</summary>
    public bool CanSave => !saving && Name.Trim().Length > 0 && TryStock(out _);

    /// <summary>Works out what fits on the size first shown.</summary>
    public Task StartAsync()
    {
        Recompute();
        return Task.CompletedTask;
    }

    /// <summary>Closes the dialog without saving.</summary>
    public void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Saves the size as typed; on success raises <see cref="Saved"/> with its uid.</summary>
    public async Task SaveAsync()
    {
        if (!TryStock(out LabelStock? stock))
        {
            refusal = words.Text(BarcodeLabelsDesignsStringKeys.AddNumbers);
            Notify(string.Empty);
            return;
        }

        saving = true;
        Notify(nameof(CanSave));
        try
        {
            GuardedOutcome<LabelStockOutcome> outcome = await services.SaveStock(new StoredLabelStock(stock!)).ConfigureAwait(true);
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result is { Verdict: LabelStockVerdict.Saved } saved)
            {
                refusal = string.Empty;
                Saved?.Invoke(this, saved.Uid);
                return;
            }

            refusal = outcome.Result.Verdict switch
            {
                LabelStockVerdict.RefusedNameTaken => words.Text(BarcodeLabelsDesignsStringKeys.AddNameTaken, ("name", Name.Trim())),
                LabelStockVerdict.RefusedSizeOutOfRange => words.Text(BarcodeLabelsDesignsStringKeys.AddRange,
                    ("min", MinimumMillimetres.ToString(CultureInfo.CurrentCulture)), ("max", MaximumMillimetres.ToString(CultureInfo.CurrentCulture))),
                LabelStockVerdict.RefusedShapeInvalid => words.Text(BarcodeLabelsDesignsStringKeys.AddShape),
                _ => words.Text(BarcodeLabelsDesignsStringKeys.AddNumbers),
            };
        }
        finally
        {
            saving = false;
            Notify(string.Empty);
        }
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        Title = words.Text(BarcodeLabelsDesignsStringKeys.AddTitle);
        NameLabel = words.Text(BarcodeLabelsDesignsStringKeys.AddName);
        WidthLabel = words.Text(BarcodeLabelsDesignsStringKeys.AddWidth);
        HeightLabel = words.Text(BarcodeLabelsDesignsStringKeys.AddHeight);
        AcrossLabel = words.Text(BarcodeLabelsDesignsStringKeys.AddAcross);
        GapLabel = words.Text(BarcodeLabelsDesignsStringKeys.AddGap);
        FitsHeading = words.Text(BarcodeLabelsDesignsStringKeys.AddFinds);
        Marks =
        [
            new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.AddGapOption), (int)LabelMediaMark.Gap),
            new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.AddBlack), (int)LabelMediaMark.BlackMark),
            new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.AddContinuous), (int)LabelMediaMark.Continuous),
        ];
        Recompute();
    }

    private void Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // A change to what was typed clears an old refusal and works the fits out again.
        refusal = string.Empty;
        Recompute();
        Notify(string.Empty);
    }

    private void Recompute()
    {
        fits = TryStock(out LabelStock? stock)
            ? LabelSizeFit.Compute(services.NewComposer(), words, stock!, device.DotsPerInch, samples)
            : [];
    }

    /// <summary>The size as typed, when every number reads and lies in range.</summary>
    private bool TryStock(out LabelStock? stock)
    {
        stock = null;
        if (!TryMillimetres(widthText, out int width) || !TryMillimetres(heightText, out int height)
            || !int.TryParse(acrossText, NumberStyles.Integer, CultureInfo.CurrentCulture, out int across) || across < 1)
        {
            return false;
        }

        int gap = 0;
        if (mark != LabelMediaMark.Continuous && !TryMillimetres(gapText, out gap, allowZero: true))
        {
            return false;
        }

        if (width < MinimumMillimetres * 1000 || height < MinimumMillimetres * 1000
            || width > MaximumMillimetres * 1000 || height > MaximumMillimetres * 1000)
        {
            return false;
        }

        stock = new LabelStock(Guid.CreateVersion7().ToString("D"), LabelStockKind.Custom, Name.Trim(),
            width, height, 0, gap, mark, across);
        return true;
    }

    private static bool TryMillimetres(string text, out int micrometres, bool allowZero = false)
    {
        micrometres = 0;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal millimetres)
            || millimetres < 0 || (!allowZero && millimetres == 0) || millimetres > 100_000)
        {
            return false;
        }

        micrometres = (int)Math.Round(millimetres * 1000m, MidpointRounding.AwayFromZero);
        return true;
    }
}
