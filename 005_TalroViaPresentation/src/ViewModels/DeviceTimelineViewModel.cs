/*
 * Turns a device's inventory history, delivered as rounds of timeline entries, into localised view
 * models for a timeline screen. Show replaces the loaded rounds and Append adds more while keeping
 * the PTA flag from the last Show; both then call the base Refresh. Resolve rebuilds every round
 * from the loaded data: its ordinal title, its bought and sold summary, and one row per entry.
 * AddContacts and UseCustomerRoute supply party contact details and an optional callback for
 * opening a customer, and these decide whether a row's title is split around the party name so it
 * can be linked. All text goes through the localiser with ordinal-keyed argument maps, and all
 * amounts and dates go through the value formatter.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ApplicationInventory = TalroVia.Application.Inventory;
using Money = TalroVia.Core.Monetary.Money;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Keeps the raw rounds as received and rebuilds all display objects from them whenever text is
/// resolved, so the loaded list, not Rounds, holds the data.
/// </summary>
[EditionFeature(Feature.DeviceInventory)]
public sealed class DeviceTimelineViewModel : LocalisedViewModel
{
    /// <summary>
    /// Placeholder put where the party name would go in a title, so that RowOf can split on it to
    /// find the text before and after the name. The split is capped at two parts, so only the first
    /// occurrence counts.
    /// </summary>
    private const string PartyMark = "\u0001";

    /// <summary>
    /// Supplies localised condition names for both row titles and short fact lines.
    /// </summary>
    private readonly DeviceFactsFormatter facts;
    /// <summary>
    /// Rounds in the order the views delivered them; Append adds to the end, so paged results
    /// accumulate rather than replace.
    /// </summary>
    private readonly List<ApplicationInventory.DeviceRound> loaded = [];
    /// <summary>
    /// Party contacts keyed by party uid. A row shows contact details, and can link, only when its
    /// PartyUid is found here.
    /// </summary>
    private readonly Dictionary<Guid, DevicePartyContact> contacts = [];
    /// <summary>
    /// When null, rows never carry link segments and OpenCustomer returns false.
    /// </summary>
    private Func<Guid, bool>? customerRoute;
    /// <summary>
    /// Set only by Show, so appended pages keep the PTA choice of the first view, and Clear leaves
    /// it unchanged.
    /// </summary>
    private bool showsPta;
    /// <summary>
    /// Total number of rounds reported by the latest view, compared against the loaded count in
    /// HasOlder.
    /// </summary>
    private int totalRounds;

    public DeviceTimelineViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        Localiser = localiser;
        Formatter = formatter;
        facts = new DeviceFactsFormatter(localiser, formatter);
        // Runs once with nothing loaded, so the captions are filled and Rounds stays empty before
        // the first Show.
        Resolve();
    }

    /// <summary>
    /// Cleared and refilled with new round view models on every Resolve; existing items are never
    /// updated in place.
    /// </summary>
    public ObservableCollection<DeviceRoundViewModel> Rounds { get; } = [];

    public string Heading { get; private set; } = string.Empty;

    public CopyCaptions CopyCaptions { get; private set; } = new(string.Empty, string.Empty);

    public string Note { get; private set; } = string.Empty;

    public string EmptyText { get; private set; } = string.Empty;

    public string OlderText { get; private set; } = string.Empty;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>
    /// Reflects the built rounds, so it changes only after a rebuild, not as soon as the loaded
    /// list changes.
    /// </summary>
    public bool IsEmpty => Rounds.Count == 0;

    /// <summary>
    /// True only when something is loaded, the last loaded round has Index above 1 and the reported
    /// total exceeds the loaded count. Example: with a total of 5 and rounds 5, 4 and 3 loaded, 3
    /// &gt; 1 and 5 &gt; 3, so older rounds exist. A list that ends at round 1 reports none even if
    /// the counts differ.
    /// </summary>
    public bool HasOlder =>
        loaded.Count > 0
        && loaded[^1].Index > 1
        && totalRounds > loaded.Count;

    public int LoadedRounds => loaded.Count;

    public void Show(ApplicationInventory.DeviceView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Drops everything loaded before and takes both the PTA flag and the total from this view
        // before refreshing.
        loaded.Clear();
        loaded.AddRange(view.Rounds);
        showsPta = view.ShowsPta;
        totalRounds = view.TotalRounds;
        Refresh();
    }

    public void Append(ApplicationInventory.DeviceView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Rounds are appended without any duplicate check, and the PTA flag from the earlier Show
        // is kept.
        loaded.AddRange(view.Rounds);
        totalRounds = view.TotalRounds;
        Refresh();
    }

    public void AddContacts(IReadOnlyDictionary<Guid, DevicePartyContact> found)
    {
        ArgumentNullException.ThrowIfNull(found);

        // Merges into the existing map, so a uid seen again takes the newer contact. Nothing is
        // rebuilt here, so rows that are already built gain the contact only at the next rebuild.
        foreach (var (uid, contact) in found)
        {
            contacts[uid] = contact;
        }
    }

    public void UseCustomerRoute(Func<Guid, bool>? route)
    {
        customerRoute = route;
        // Rebuilds at once so that existing rows gain or lose their link segments to match the new
        // callback.
        Resolve();
    }

    /// <summary>
    /// Returns false when there is no callback; otherwise returns whatever the callback returns.
    /// </summary>
    public bool OpenCustomer(Guid customerUid) =>
        customerRoute is { } route && route(customerUid);

    public void Clear()
    {
        // Only the data is dropped; the PTA flag and the customer callback stay in place.
        contacts.Clear();
        loaded.Clear();
        totalRounds = 0;

        Refresh();
    }

    protected override void Resolve()
    {
        // Captions are read again from the localiser on each call, so a language change picks up
        // new caption text along with the rows.
        CopyCaptions = new CopyCaptions(
            Localiser.Text(HelpStringKeys.Copy),
            Localiser.Text(CommonStringKeys.CopyValue));
        Heading = Localiser.Text(DeviceScreenStringKeys.CardHistory);
        Note = Localiser.Text(DeviceScreenStringKeys.CardHistoryNote);
        EmptyText = Localiser.Text(DeviceScreenStringKeys.TimelineEmpty);
        OlderText = Localiser.Text(DeviceScreenStringKeys.TimelineOlder);

        // Rounds are rebuilt from loaded each time, with every title, summary and row recomputed.
        // This is where new contacts and a changed callback take effect.
        Rounds.Clear();

        foreach (var round in loaded)
        {
            Rounds.Add(new DeviceRoundViewModel(
                round.Index,
                TitleOf(round.Index),
                SummaryOf(round),
                [.. round.Entries.Select(entry => RowOf(entry, round))]));
        }
    }

    private string TitleOf(int index)
    {
        // Picks an ordinal key from the last two digits. Values 11 to 13 take the plain form;
        // otherwise a last digit of 1, 2 or 3 takes first, second or third. Example: 21 gives n 21
        // and r 1, so RoundFirst; 112 gives n 12, so RoundOther; 3 gives RoundThird.
        var n = index % 100;
        var r = index % 10;
        var key = n is >= 11 and <= 13
            ? DeviceScreenStringKeys.RoundOther
            : r switch
            {
                1 => DeviceScreenStringKeys.RoundFirst,
                2 => DeviceScreenStringKeys.RoundSecond,
                3 => DeviceScreenStringKeys.RoundThird,
                _ => DeviceScreenStringKeys.RoundOther,
            };

        // The formatted index is passed as the count argument, whichever key was chosen.
        return Localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = Formatter.Count(index),
        });
    }

    private List<EmphasisPart> SummaryOf(ApplicationInventory.DeviceRound round)
    {
        // Builds at most two clauses, bought and sold. Either is skipped when its amount is
        // missing, so a round with neither yields an empty list.
        List<EmphasisPart> parts = [];
        void Clause(IReadOnlyList<EmphasisPart> clause)
        {
            // The separator goes only between clauses, never before the first one.
            if (parts.Count > 0)
            {
                parts.Add(new EmphasisPart(" · ", EmphasisKind.Plain));
            }

            parts.AddRange(clause);
        }

        if (round.CameIn is { Cost: { } cost })
        {
            var amount = Formatter.AmountPlain(cost);
            // The bought-back wording applies only from round 2 on, when the incoming party is a
            // customer flagged as also being a customer; round 1 always reads as a plain purchase.
            var bought = round.Index > 1
                && round.CameIn is { PartyKind: ApplicationInventory.DevicePartyKind.Customer, PartyIsAlsoCustomer: true };
            // The formatted amount is passed along with the full sentence so that it can be
            // emphasised within it.
            Clause(EmphasisPart.Around(
                Localiser.Text(
                    bought ? DeviceScreenStringKeys.RoundBoughtBack : DeviceScreenStringKeys.RoundBought,
                    Args(("amount", amount))),
                amount,
                EmphasisKind.Strong));
        }

        if (round.LastSale is { Price: { } price })
        {
            var amount = Formatter.AmountPlain(price);
            // Uses the came-back wording with its date when the round records a later return, and
            // the plain sold wording otherwise.
            Clause(EmphasisPart.Around(
                round.LastCameBack is { } lastCameBack
                    ? Localiser.Text(DeviceScreenStringKeys.RoundSoldCameBack, Args(("amount", amount), ("date", Formatter.DateOf(lastCameBack.At))))
                    : Localiser.Text(DeviceScreenStringKeys.RoundSold, Args(("amount", amount))),
                amount,
                EmphasisKind.Strong));
        }

        return parts;
    }

    private DeviceEventRowViewModel RowOf(ApplicationInventory.DeviceTimelineEntry entry, ApplicationInventory.DeviceRound round)
    {
        // Built with the real party name. A second title with the placeholder is made further
        // down, and only for linking.
        var title = TitleOf(entry, round);
        var detail = new List<string>();
        var document = DocumentOf(entry);

        // Each kind gathers its own detail pieces in a fixed order. Add drops blank pieces, so a
        // missing document or note leaves no empty separator.
        switch (entry.Kind)
        {
            case ApplicationInventory.DeviceEntryKind.Sold:
                Add(detail, document);
                // Sold rows show the condition but never the PTA line.
                detail.AddRange(ShortFacts(entry.Facts, includeCondition: true, includePta: false));
                break;

            case ApplicationInventory.DeviceEntryKind.CameBack:
                Add(detail, document);
                Add(detail, entry.Note);
                if (entry.Price is { } givenBack)
                {
                    Add(detail, Localiser.Text(DeviceScreenStringKeys.EntryGivenBack, Args(("amount", Formatter.AmountPlain(givenBack)))));
                }
                break;

            case ApplicationInventory.DeviceEntryKind.WrittenOff:
            case ApplicationInventory.DeviceEntryKind.AdjustedIn:
            case ApplicationInventory.DeviceEntryKind.AdjustedOut:
                if (entry.Reason is { } reason)
                {
                    // The reason is mapped to a resource key and localised, and it comes before
                    // the document and the note.
                    Add(detail, Localiser.Text(ResourceKey.For(MovementReasons.ResourceKeyOf(reason))));
                }
                Add(detail, document);
                Add(detail, entry.Note);
                break;

            case ApplicationInventory.DeviceEntryKind.Checked:
            case ApplicationInventory.DeviceEntryKind.FactsChanged:
                // Checked rows leave the condition out here because their title already names it;
                // FactsChanged rows include it.
                detail.AddRange(ShortFacts(entry.Facts, includeCondition: entry.Kind == ApplicationInventory.DeviceEntryKind.FactsChanged));
                Add(detail, entry.Note);
                break;

            case ApplicationInventory.DeviceEntryKind.PriceChanged:
                if (entry.MinPrice is { } minimum)
                {
                    Add(detail, Localiser.Text(DeviceScreenStringKeys.EntryLowest, Args(("amount", Formatter.AmountPlain(minimum)))));
                }
                break;

            case ApplicationInventory.DeviceEntryKind.VariantChanged:
                // An empty previous product name means no line about the earlier variant.
                if (entry.FromProductName.Length > 0)
                {
                    Add(detail, Localiser.Text(DeviceScreenStringKeys.EntryFrom, Args(("variant", entry.FromProductName))));
                }
                Add(detail, entry.Note);
                break;

            case ApplicationInventory.DeviceEntryKind.SentToSupplier:
            case ApplicationInventory.DeviceEntryKind.BackFromSupplier:
                Add(detail, entry.Note);
                break;

            default:
                Add(detail, document);
                Add(detail, entry.Note);
                break;
        }

        // The actor's name always comes last, after the pieces specific to each kind.
        if (entry.ActorName.Length > 0)
        {
            detail.Add(Localiser.Text(DeviceScreenStringKeys.EntryBy, Args(("name", entry.ActorName))));
        }

        // Showing contact details needs the uid to be in contacts and the party name to be
        // non-empty; linking also needs a callback.
        if (entry.PartyUid is { } uid
            && contacts.TryGetValue(uid, out var contact)
            && entry.PartyName.Length > 0)
        {
            // With the placeholder standing for the name, a title that names the party splits into
            // the text before and after it. A title without the party, such as a voided sale,
            // gives one segment and so no link.
            var segments = TitleOf(entry, round, PartyMark).Split(PartyMark, 2);
            if (customerRoute is not null && segments.Length == 2)
            {
                return new(
                    Formatter.DateOf(entry.At),
                    ToneOf(entry.Kind),
                    title,
                    string.Join(" · ", detail),
                    AmountOf(entry),
                    segments[0],
                    entry.PartyName,
                    segments[1],
                    contact.CustomerUid,
                    ContactLine(contact));
            }

            // Reached when there is no callback or no placeholder in the title. Contact details
            // still show, but the link fields stay empty and the customer uid is null.
            return new(
                Formatter.DateOf(entry.At),
                ToneOf(entry.Kind),
                title,
                string.Join(" · ", detail),
                AmountOf(entry),
                string.Empty,
                string.Empty,
                string.Empty,
                null,
                ContactLine(contact));
        }

        // Rows without a known contact use the short constructor, which carries no party or
        // contact fields.
        return new(
            Formatter.DateOf(entry.At),
            ToneOf(entry.Kind),
            title,
            string.Join(" · ", detail),
            AmountOf(entry));
    }

    private string ContactLine(DevicePartyContact contact)
    {
        // Adds the phone, Cnic and address lines in that order and skips empty ones; if all are
        // empty the result is an empty string.
        List<string> fields = [];
        if (contact.Phone.Length > 0)
        {
            fields.Add(Localiser.Text(DeviceScreenStringKeys.ContactPhone, Args(("value", contact.Phone))));
        }
        if (contact.Cnic.Length > 0)
        {
            fields.Add(Localiser.Text(DeviceScreenStringKeys.ContactCnic, Args(("value", contact.Cnic))));
        }
        if (contact.Address.Length > 0)
        {
            fields.Add(Localiser.Text(DeviceScreenStringKeys.ContactAddress, Args(("value", contact.Address))));
        }

        return string.Join(" · ", fields);
    }

    // PartyMark, when given, stands where the party's name goes instead of
    // the name itself, so the row can split the title around the name.
    private string TitleOf(ApplicationInventory.DeviceTimelineEntry entry, ApplicationInventory.DeviceRound round, string? partyText = null)
    {
        // In placeholder mode named is always true, since the placeholder is one character. RowOf
        // uses that mode only when PartyName is non-empty, so both titles take the same named arm.
        var party = partyText ?? entry.PartyName;
        var named = party.Length > 0;
        // Arms are tried from top to bottom, so each guarded arm has to stay above the fallback
        // for its kind. For CameBack, the void-reversal reason wins even when a party is named.
        // The last arm also catches any kind not listed.
        return entry.Kind switch
        {
            ApplicationInventory.DeviceEntryKind.CameIn when named
                && round.Index > 1
                && entry.PartyIsAlsoCustomer
                && entry.PartyKind == ApplicationInventory.DevicePartyKind.Customer =>
                Localiser.Text(DeviceScreenStringKeys.EntryBoughtBackFrom, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.CameIn when named => Localiser.Text(DeviceScreenStringKeys.EntryBoughtFrom, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.CameIn => Localiser.Text(DeviceScreenStringKeys.EntryCameIn),
            ApplicationInventory.DeviceEntryKind.Sold when named => Localiser.Text(DeviceScreenStringKeys.EntrySoldTo, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.Sold => Localiser.Text(DeviceScreenStringKeys.EntrySold),
            ApplicationInventory.DeviceEntryKind.CameBack when entry.Reason == MovementReason.VoidReversal => Localiser.Text(DeviceScreenStringKeys.EntrySaleVoided),
            ApplicationInventory.DeviceEntryKind.CameBack when named => Localiser.Text(DeviceScreenStringKeys.EntryCameBackFrom, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.CameBack => Localiser.Text(DeviceScreenStringKeys.EntryCameBack),
            ApplicationInventory.DeviceEntryKind.ReturnVoided => Localiser.Text(DeviceScreenStringKeys.EntryReturnVoided),
            ApplicationInventory.DeviceEntryKind.ReturnedToSupplier when named => Localiser.Text(DeviceScreenStringKeys.EntryReturnedToSupplierTo, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.ReturnedToSupplier => Localiser.Text(DeviceScreenStringKeys.EntryReturnedToSupplier),
            ApplicationInventory.DeviceEntryKind.WrittenOff => Localiser.Text(DeviceScreenStringKeys.EntryWrittenOff),
            ApplicationInventory.DeviceEntryKind.Transferred when entry.Reason == MovementReason.TransferIn => Localiser.Text(DeviceScreenStringKeys.EntryTransferIn, Args(("location", entry.LocationName))),
            ApplicationInventory.DeviceEntryKind.Transferred => Localiser.Text(DeviceScreenStringKeys.EntryTransferOut, Args(("location", entry.LocationName))),
            ApplicationInventory.DeviceEntryKind.RestoredToStock => Localiser.Text(DeviceScreenStringKeys.EntryRestored),
            ApplicationInventory.DeviceEntryKind.RemovedByCorrection => Localiser.Text(DeviceScreenStringKeys.EntryRemoved),
            ApplicationInventory.DeviceEntryKind.AdjustedIn => Localiser.Text(DeviceScreenStringKeys.EntryAdjustedIn),
            ApplicationInventory.DeviceEntryKind.AdjustedOut => Localiser.Text(DeviceScreenStringKeys.EntryAdjustedOut),
            ApplicationInventory.DeviceEntryKind.Checked when entry.Facts?.Condition is { } condition => Localiser.Text(DeviceScreenStringKeys.EntryChecked, Args(("condition", facts.ConditionName(condition)))),
            ApplicationInventory.DeviceEntryKind.Checked => Localiser.Text(DeviceScreenStringKeys.EntryCheckedPlain),
            ApplicationInventory.DeviceEntryKind.PriceChanged => Localiser.Text(DeviceScreenStringKeys.EntryPriceSet),
            ApplicationInventory.DeviceEntryKind.FactsChanged => Localiser.Text(DeviceScreenStringKeys.EntryFactsChanged),
            ApplicationInventory.DeviceEntryKind.VariantChanged => Localiser.Text(DeviceScreenStringKeys.EntryVariantChanged, Args(("variant", entry.ToProductName))),
            ApplicationInventory.DeviceEntryKind.CostCorrected => Localiser.Text(DeviceScreenStringKeys.EntryCostCorrected),
            ApplicationInventory.DeviceEntryKind.SentToSupplier when named => Localiser.Text(DeviceScreenStringKeys.EntrySentToSupplier, Args(("party", party))),
            ApplicationInventory.DeviceEntryKind.SentToSupplier => Localiser.Text(DeviceScreenStringKeys.EntrySentToSupplierPlain),
            ApplicationInventory.DeviceEntryKind.BackFromSupplier when named => Localiser.Text(DeviceScreenStringKeys.EntryBackFromSupplier, Args(("party", party))),
            _ => Localiser.Text(DeviceScreenStringKeys.EntryBackFromSupplierPlain),
        };
    }

    private string AmountOf(ApplicationInventory.DeviceTimelineEntry entry)
    {
        // Sold, Checked and PriceChanged show the price. CameIn, ReturnedToSupplier, WrittenOff
        // and AdjustedIn show the cost. Any other kind, or a missing value, gives an empty string.
        Money? amount = entry.Kind switch
        {
            ApplicationInventory.DeviceEntryKind.Sold => entry.Price,
            ApplicationInventory.DeviceEntryKind.CameIn
                or ApplicationInventory.DeviceEntryKind.ReturnedToSupplier
                or ApplicationInventory.DeviceEntryKind.WrittenOff
                or ApplicationInventory.DeviceEntryKind.AdjustedIn => entry.Cost,
            ApplicationInventory.DeviceEntryKind.Checked
                or ApplicationInventory.DeviceEntryKind.PriceChanged => entry.Price,
            _ => null,
        };

        return amount is { } money ? Formatter.AmountPlain(money) : string.Empty;
    }

    private string DocumentOf(ApplicationInventory.DeviceTimelineEntry entry)
    {
        // Without a document number there is no document text at all, whatever the kind.
        if (entry.DocumentNumber.Length == 0)
        {
            return string.Empty;
        }

        // A document kind without a key also gives an empty string.
        ResourceKey? key = entry.DocumentKind switch
        {
            ApplicationInventory.DeviceDocumentKind.Sale => DeviceScreenStringKeys.DocSale,
            ApplicationInventory.DeviceDocumentKind.SaleReturn => DeviceScreenStringKeys.DocReturn,
            ApplicationInventory.DeviceDocumentKind.GoodsReceipt => DeviceScreenStringKeys.DocGoodsReceipt,
            ApplicationInventory.DeviceDocumentKind.PurchaseBill => DeviceScreenStringKeys.DocPurchaseBill,
            ApplicationInventory.DeviceDocumentKind.PurchaseReturn => DeviceScreenStringKeys.DocPurchaseReturn,
            ApplicationInventory.DeviceDocumentKind.Adjustment => DeviceScreenStringKeys.DocAdjustment,
            ApplicationInventory.DeviceDocumentKind.Transfer => DeviceScreenStringKeys.DocTransfer,
            ApplicationInventory.DeviceDocumentKind.Count => DeviceScreenStringKeys.DocCount,
            _ => null,
        };

        return key is { } resource
            ? Localiser.Text(resource, Args(("number", entry.DocumentNumber)))
            : string.Empty;
    }

    private List<string> ShortFacts(UnitFactsCopy? copy, bool includeCondition, bool includePta = true)
    {
        var lines = new List<string>();
        // A null copy yields no lines.
        if (copy is null)
        {
            return lines;
        }

        if (includeCondition && copy.Condition is { } condition)
        {
            lines.Add(facts.ConditionName(condition));
        }
        if (copy.BatteryHealthPercent is { } health)
        {
            lines.Add(Localiser.Text(DeviceScreenStringKeys.ShortBattery, Args(("percent", Formatter.Count(health)))));
        }
        if (copy.BatteryCycleCount is { } cycles)
        {
            // The cycle count goes through the plural lookup instead of an argument map.
            lines.Add(Localiser.Plural(DeviceScreenStringKeys.ShortCycles, cycles));
        }
        // Even though includePta defaults to true, this line also needs the view's PTA flag and a
        // known approval value.
        if (includePta && showsPta && copy.PtaApproved is { } approved)
        {
            lines.Add(Localiser.Text(approved ? DeviceScreenStringKeys.ShortPtaApproved : DeviceScreenStringKeys.ShortPtaNot));
        }
        // Only a definite true adds the carrier-locked line; false and unknown add nothing.
        if (copy.CarrierLocked == true)
        {
            lines.Add(Localiser.Text(DeviceScreenStringKeys.ShortCarrierLocked));
        }

        return lines;
    }

    /// <summary>
    /// Any kind not listed here, such as transfers, checks and changes, gets Neutral.
    /// </summary>
    private static StatusTone ToneOf(ApplicationInventory.DeviceEntryKind kind) =>
        kind switch
        {
            ApplicationInventory.DeviceEntryKind.CameIn => StatusTone.Positive,
            ApplicationInventory.DeviceEntryKind.Sold => StatusTone.Info,
            ApplicationInventory.DeviceEntryKind.CameBack or ApplicationInventory.DeviceEntryKind.ReturnVoided => StatusTone.Warn,
            ApplicationInventory.DeviceEntryKind.WrittenOff or ApplicationInventory.DeviceEntryKind.RemovedByCorrection => StatusTone.Danger,
            _ => StatusTone.Neutral,
        };

    private static void Add(List<string> detail, string text)
    {
        // Keeps the trimmed text only when something is left after trimming, so whitespace-only
        // pieces are dropped.
        if (text.Trim().Length > 0)
        {
            detail.Add(text.Trim());
        }
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        // Uses ordinal keys, like the map in TitleOf(int); if a name is repeated, the last value
        // wins.
        Dictionary<string, string> args = new(StringComparer.Ordinal);
        foreach (var (name, value) in pairs)
        {
            args[name] = value;
        }

        return args;
    }
}
