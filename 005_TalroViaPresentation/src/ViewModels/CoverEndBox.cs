using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TalroVia.Application.Inventory;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A date box for a warranty cover's date: its cover, the words a person reads around it, and what is typed or picked in it.</summary>
[EditionFeature(Feature.Device)]
public sealed class CoverEndBox : INotifyPropertyChanged
{
    private DateOnly? selectedDate;
    private bool syncing;
    private string text = string.Empty;
    private string error = string.Empty;
    private string hint = string.Empty;

    internal CoverEndBox(WarrantyCover cover, IInputRule rule, string header, string label, string placeholder, string calendarLabel)
    {
        Cover = cover;
        Rule = rule;
        Header = header;
        Label = label;
        Placeholder = placeholder;
        CalendarLabel = calendarLabel;
    }

    /// <summary>Raised whenever a surface must repaint.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the box's text or date changes.</summary>
    internal event EventHandler? Changed;

    /// <summary>The warranty cover's row - its name, what it lasts and the rule behind its dates.</summary>
    public WarrantyCover Cover { get; }

    /// <summary>The cover's own name, trimmed.</summary>
    public string CoverName => Cover.Name.Trim();

    /// <summary>The date rule the box checks against.</summary>
    public IInputRule Rule { get; }

    /// <summary>The words above the box.</summary>
    public string Header { get; }

    /// <summary>The box's name for a screen reader. A text box must not have only its header.</summary>
    public string Label { get; }

    /// <summary>The greyed prompt in the empty box.</summary>
    public string Placeholder { get; }

    /// <summary>The name the calendar button gives its pop-up.</summary>
    public string CalendarLabel { get; }

    /// <summary>What is typed in the box - an empty string when nothing is set.</summary>
    public string Text
    {
        get => text;
        set
        {
            // An ordinal comparison stops a binding that writes back the same text from clearing
            // Error and raising Changed again.
            if (!string.Equals(text, value, StringComparison.Ordinal))
            {
                text = value;
                Notify(nameof(Text));
                Edited();
            }
        }
    }

    /// <summary>The date chosen in the calendar, if any.</summary>
    public DateOnly? SelectedDate
    {
        get => selectedDate;
        set
        {
            if (selectedDate != value)
            {
                selectedDate = value;
                Notify(nameof(SelectedDate));
                Edited();
            }
        }
    }

    /// <summary>The words underneath the box - nothing while there is nothing to say.</summary>
    public string Hint
    {
        get => hint;
        internal set
        {
            // HasHint is worked out from the field, so it is notified alongside Hint and never
            // goes stale.
            if (!string.Equals(hint, value, StringComparison.Ordinal))
            {
                hint = value;
                Notify(nameof(Hint));
                Notify(nameof(HasHint));
            }
        }
    }

    /// <summary>True when there is something to say underneath the box.</summary>
    public bool HasHint => hint.Length > 0;

    /// <summary>Why the box's value was refused - nothing while it is fine.</summary>
    public string Error
    {
        get => error;
        internal set
        {
            if (!string.Equals(error, value, StringComparison.Ordinal))
            {
                error = value;
                Notify(nameof(Error));
                Notify(nameof(HasError));
            }
        }
    }

    /// <summary>True when there is an error to show.</summary>
    public bool HasError => error.Length > 0;

    /// <summary>True when something other than white space is typed.</summary>
    public bool HasValue => !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Reads the typed date. An empty box reads as no date and succeeds; text that is not a date in the
    /// business's date order fails.
    /// </summary>
    internal bool TryRead(out DateOnly? day)
    {
        day = null;
        if (!HasValue) return true;
        if (Rule is DateRule rule && rule.TryRead(text.Trim(), out DateOnly read))
        {
            day = read;
            return true;
        }
        return false;
    }

    /// <summary>Carries another box's error and hint forward when a refresh makes a new box over the same cover.</summary>
    internal void CarryFrom(CoverEndBox before)
    {
        // These go through the internal setters, so the new box's surface is notified when the
        // carried values differ.
        Error = before.Error;
        Hint = before.Hint;
    }

    /// <summary>Puts a picked day in the box: its date, its calendar selection and its text.</summary>
    public void Put(DateOnly? day)
    {
        // While syncing is set, Edited returns at once. The text and the date are written straight
        // to their fields, so neither setter runs its own notify or Edited. Without this, setting
        // one half would raise Changed and clear Error before the other half matched.
        syncing = true;
        try
        {
            // The day goes through a fixed invariant day/month/year text first, then the rule's
            // Normalise. The box then shows the same form a typed date would end up in, whatever
            // the current culture is. No day gives an empty string.
            text = day is { } chosen ? Rule.Normalise(chosen.ToString("d/M/yyyy", CultureInfo.InvariantCulture)) : string.Empty;
            selectedDate = day;
        }
        finally
        {
            // The flag is cleared in finally so that a throwing Normalise cannot leave the box
            // ignoring every later edit.
            syncing = false;
        }

        // Both notifications and a single Edited run only after both fields agree. Listeners
        // therefore see one change, not two.
        Notify(nameof(Text));
        Notify(nameof(SelectedDate));
        Edited();
    }

    private void Edited()
    {
        // Put raises Edited itself once syncing is off, so this early return loses nothing.
        if (syncing)
        {
            return;
        }

        // Any edit clears the refusal, because the old message no longer describes the new value.
        // The hint is left in place.
        Error = string.Empty;
        Notify(nameof(HasValue));
        // Changed is raised only for a real change, because the setters compare the value first
        // and Put runs this once.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Builds the device-warranty section's date boxes and sentences in the program's language and the business profile's date order.</summary>
[EditionFeature(Feature.Device)]
internal static class DeviceWarrantyWords
{
    /// <summary>One end-date box per asked cover, in the order given; each accepts dates from today up to the cover's latest end.</summary>
    internal static IReadOnlyList<CoverEndBox> Boxes(ILocaliser localiser, IValueFormatter formatter, IReadOnlyList<WarrantyCover> asked, DateOnly today)
    {
        List<CoverEndBox> boxes = [];

        foreach (WarrantyCover cover in asked)
        {
            // The cover's name is localised before it fills both the header and the screen-reader
            // label.
            Dictionary<string, string> args = new(StringComparer.Ordinal) { ["cover"] = NameOf(localiser, cover.Name) };
            // The earliest allowed end is today and the latest is the cover's maximum end counted
            // from today. The placeholder and calendar words carry no arguments.
            boxes.Add(new(cover, InputRules.Date(formatter.Profile, today, DeviceWarranty.MaxEnd(cover, today)), localiser.Text(DeviceWarrantyStringKeys.Column, args), localiser.Text(DeviceWarrantyStringKeys.DateLabel, args), localiser.Text(DeviceWarrantyStringKeys.None), localiser.Text(StockStringKeys.DateOpenCalendar)));
        }

        return boxes;
    }

    /// <summary>One start-date box per startable cover; each accepts dates from ten years back up to today and carries the start hint.</summary>
    ///
    /// <param name="localiser">The program's words.</param>
    /// <param name="formatter">The business profile's date order.</param>
    /// <param name="startable">The covers whose start date is asked, in order.</param>
    /// <param name="today">The register's business day.</param>
    /// <returns>One <see cref="CoverEndBox"/> per cover, or none when nothing is startable.</returns>
    internal static IReadOnlyList<CoverEndBox> StartBoxes(ILocaliser localiser, IValueFormatter formatter, IReadOnlyList<WarrantyCover> startable, DateOnly today)
    {
        List<CoverEndBox> boxes = [];

        foreach (WarrantyCover cover in startable)
        {
            Dictionary<string, string> args = new(StringComparer.Ordinal) { ["cover"] = NameOf(localiser, cover.Name) };
            // AddYears clamps a leap day to the last day of the month ten years back. The start
            // hint is set through the initialiser, so the box starts with HasHint true.
            boxes.Add(new(cover, InputRules.Date(formatter.Profile, today.AddYears(-10), today), localiser.Text(DeviceWarrantyStringKeys.StartColumn, args), localiser.Text(DeviceWarrantyStringKeys.StartDateLabel, args), localiser.Text(DeviceWarrantyStringKeys.StartNone), localiser.Text(StockStringKeys.DateOpenCalendar)) { Hint = localiser.Text(DeviceWarrantyStringKeys.StartHint) });
        }

        return boxes;
    }

    /// <summary>The warranty cover's own name in the program's language.</summary>
    ///
    /// <param name="localiser">The program's words.</param>
    /// <param name="name">The name the shop gave the cover, under <see cref="WarrantyCoverNames"/>.</param>
    internal static string NameOf(ILocaliser localiser, string name) => WarrantyCoverNames.Of(localiser, name);

    /// <summary>How long a warranty cover lasts, in the program's language and its own way of pluralising.</summary>
    ///
    /// <param name="localiser">The program's words.</param>
    /// <param name="length">How long.</param>
    /// <param name="unit">The unit from <see cref="WarrantyUnit.Day"/> through <see cref="WarrantyUnit.Years"/>.</param>
    /// <returns>The phrase, e.g. "30 days".</returns>
    internal static string Length(ILocaliser localiser, int length, WarrantyUnit unit)
    {
        // Any unit other than days or months, years included, is worded as years.
        ResourceKey key = unit switch
        {
            WarrantyUnit.Day => DeviceScreenStringKeys.CoverDays,
            WarrantyUnit.Month => DeviceScreenStringKeys.CoverMonths,
            _ => DeviceScreenStringKeys.CoverYears,
        };

        // Plural picks the form from length, so 1 and 30 can read differently.
        return localiser.Plural(key, length);
    }

    /// <summary>The phrase that names a cover and what it lasts, worded by how the cover starts.</summary>
    internal static string CoverText(ILocaliser localiser, WarrantyCover cover)
        => localiser.Text(cover.StartRule == WarrantyStartRule.FromSale ? DeviceWarrantyStringKeys.TextFromSale : DeviceWarrantyStringKeys.TextFromDate,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = cover.Name.Trim(), ["length"] = Length(localiser, cover.Length, cover.Unit) });

    /// <summary>The phrase naming a cover and what it lasts, without saying how it starts.</summary>
    internal static string ShortText(ILocaliser localiser, WarrantyCover cover)
        => localiser.Text(DeviceWarrantyStringKeys.TextShort,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = cover.Name.Trim(), ["length"] = Length(localiser, cover.Length, cover.Unit) });

    /// <summary>Joins the phrases with a semicolon and a space.</summary>
    internal static string Join(IEnumerable<string> parts) => string.Join("; ", parts);

    /// <summary>The sentence naming the warranties given at sale for a condition. When the warranty has already started, one sentence lists all those covers; otherwise there is one sentence per start rule, joined by spaces.</summary>
    ///
    /// <param name="localiser">The program's words.</param>
    /// <param name="covers">The product's warranty covers in full, in order.</param>
    /// <param name="condition">What the device is.</param>
    /// <param name="columns">The names of the device's date columns, in the order they are asked.</param>
    /// <returns>The sentence, or the empty string when no cover is given.</returns>
    internal static string GroupLine(ILocaliser localiser, IReadOnlyList<WarrantyCover> covers, DeviceCondition condition, IReadOnlyList<string> columns)
    {
        // Only covers given at sale for this condition count. When none are given, both branches
        // return an empty string.
        IReadOnlyList<WarrantyCover> givenAtSale = DeviceWarranty.GivenAtSaleTo(covers, true, condition);
        Dictionary<string, string> args;

        // For a device whose warranty has already started, one sentence lists every cover with its
        // start wording. The per-rule grouping below does not apply.
        if (DeviceWarranty.WarrantyAlreadyStarted(condition))
        {
            args = new(StringComparer.Ordinal)
            {
                ["columns"] = Join(columns),
                ["covers"] = Join(givenAtSale.Select(cover => CoverText(localiser, cover))),
            };

            return givenAtSale.Count > 0 ? localiser.Text(DeviceWarrantyStringKeys.GivenUsedOnly, args) : string.Empty;
        }

        List<string> sentences = [];

        // The fixed order puts from-sale covers before from-date ones, whatever order the product
        // lists them in. A cover with any other start rule gets no sentence.
        ValueTuple<WarrantyStartRule, ResourceKey>[] anchors =
        [
            (WarrantyStartRule.FromSale, DeviceWarrantyStringKeys.GivenNew),
            (WarrantyStartRule.FromDate, DeviceWarrantyStringKeys.GivenNewDate),
        ];

        foreach ((WarrantyStartRule rule, ResourceKey sentence) in anchors)
        {
            WarrantyCover[] group = [.. givenAtSale.Where(cover => cover.StartRule == rule)];

            if (group.Length > 0)
            {
                // The plural form follows how many covers share the rule, so one cover and several
                // read differently.
                sentences.Add(localiser.Plural(sentence, group.Length, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["covers"] = Join(group.Select(cover => ShortText(localiser, cover))),
                    ["columns"] = Join(columns),
                }));
            }
        }

        // An empty string is returned when no group had covers.
        return string.Join(" ", sentences);
    }

    /// <summary>Marks every occurrence of the names found inside a sentence so they can be drawn in bold. A name hides its own words from every name searched after it, so a cover containing another cover's name is marked whole rather than twice.</summary>
    ///
    /// <param name="sentence">The sentence the names appear in.</param>
    /// <param name="names">What to mark. Empty and repeated names are skipped; matching is exact.</param>
    /// <returns>The sentence in order, its plain parts and its marked parts; one plain part equal to the whole sentence when nothing is found.</returns>
    internal static IReadOnlyList<Presentation.Views.EmphasisPart> Emphasise(string sentence, IEnumerable<string> names)
    {
        // Parts start as one plain piece equal to the whole sentence. That is why a sentence with
        // no matches comes back unchanged.
        List<Presentation.Views.EmphasisPart> parts = [new(sentence, Presentation.Views.EmphasisKind.Plain)];

        // Empty names are dropped because an empty search string matches at index 0. The loop
        // below would then never advance. Names are tried in the order given, so a longer name
        // must come before any shorter name it contains to be marked whole. For example, with
        // names "Care Plus" then "Care", the sentence "Care Plus; Care" gives Strong "Care Plus",
        // Plain "; ", Strong "Care".
        foreach (string word in names.Where(each => each.Length > 0).Distinct(StringComparer.Ordinal))
        {
            List<Presentation.Views.EmphasisPart> next = [];

            foreach (Presentation.Views.EmphasisPart part in parts)
            {
                // Strong parts are passed through untouched, so a later, shorter name can never
                // split a name already marked.
                if (part.Kind != Presentation.Views.EmphasisKind.Plain)
                {
                    next.Add(part);
                    continue;
                }

                string rest = part.Text;

                // The search restarts in what is left after each match, so matches never overlap.
                // "aa" in "aaa" is marked once, and the last "a" stays plain.
                for (int found = rest.IndexOf(word, StringComparison.Ordinal); found >= 0; found = rest.IndexOf(word, StringComparison.Ordinal))
                {
                    // A match at the very start adds no empty plain part before it.
                    if (found > 0)
                    {
                        next.Add(new(rest[..found], Presentation.Views.EmphasisKind.Plain));
                    }

                    next.Add(new(word, Presentation.Views.EmphasisKind.Strong));
                    rest = rest[(found + word.Length)..];
                }

                // Only a non-empty tail is kept, so the result never holds an empty part.
                if (rest.Length > 0)
                {
                    next.Add(new(rest, Presentation.Views.EmphasisKind.Plain));
                }
            }

            parts = next;
        }

        return parts;
    }

    /// <summary>The words under a refused date box.</summary>
    ///
    /// <param name="localiser">The program's words.</param>
    /// <param name="formatter">The business profile's date order.</param>
    /// <param name="problem">Which way it was refused.</param>
    /// <param name="cover">The cover the box belongs to, when known.</param>
    /// <param name="coverName">The cover's name, used when <paramref name="cover"/> is missing.</param>
    /// <param name="latestEnd">The latest allowed end date, when there is one.</param>
    /// <returns>The message; nothing when the date is fine.</returns>
    internal static string Refusal(ILocaliser localiser, IValueFormatter formatter, DeviceWarrantyProblem problem, WarrantyCover? cover, string? coverName, DateOnly? latestEnd)
    {
        if (problem == DeviceWarrantyProblem.None)
        {
            return string.Empty;
        }

        // A known cover's own name wins over the passed name. With neither, the empty name is
        // still run through NameOf.
        string name = NameOf(localiser, cover?.Name ?? coverName ?? string.Empty);

        // TooFar, and any problem not listed above, gets the too-far wording.
        ResourceKey key = problem switch
        {
            DeviceWarrantyProblem.NotUsed => DeviceWarrantyStringKeys.RefusedNotUsed,
            DeviceWarrantyProblem.NotANewDeviceCover => DeviceWarrantyStringKeys.RefusedNotACover,
            DeviceWarrantyProblem.AlreadyEnded => DeviceWarrantyStringKeys.RefusedEnded,
            DeviceWarrantyProblem.StartInFuture => DeviceWarrantyStringKeys.RefusedStartFuture,
            _ => DeviceWarrantyStringKeys.RefusedTooFar,
        };

        return localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cover"] = name,
            ["length"] = cover is null ? string.Empty : Length(localiser, cover.Length, cover.Unit),
            ["date"] = latestEnd is { } end ? formatter.BusinessDate(end) : string.Empty,
        });
    }
}

/// <summary>Words for what a device or its product still lacks.</summary>
[EditionFeature(Feature.Device)]
public static class IncompleteWords
{
    /// <summary>What a product still lacks, in words. Empty when nothing is missing.</summary>
    public static string OfProduct(ILocaliser localiser, ProductGaps gaps, bool andText = false) => ProductGapWords.OfProduct(localiser, gaps, andText);

    /// <summary>What a device still lacks, as two parts a screen lays out on their own lines: its price, and what its product lacks. Each part is empty when nothing is missing there.</summary>
    public static (string Device, string Product) Left(ILocaliser localiser, DeviceGaps device, ProductGaps product)
    {
        // Only the localiser is checked here. The gap flags are value types.
        ArgumentNullException.ThrowIfNull(localiser);

        // Price is the only device gap worded. Any other device flag adds nothing.
        string devicePart = device.HasFlag(DeviceGaps.Price) ? localiser.Text(IncompleteDeviceStringKeys.LeftPrice) : string.Empty;
        string what = OfProduct(localiser, product);

        // The product sentence is built only when something is missing, so an empty part stays
        // truly empty for the screen to hide its line.
        return (devicePart, what.Length == 0
            ? string.Empty
            : localiser.Text(IncompleteDeviceStringKeys.LeftProduct, new Dictionary<string, string>(StringComparer.Ordinal) { ["what"] = what }));
    }
}
