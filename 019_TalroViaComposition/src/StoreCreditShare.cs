/*
 * Prepares a WhatsApp hand-off of a store-credit message and words its outcomes. TryInternational
 * turns a phone number into a "+"-prefixed dialable number or rejects it. Build fills a localised
 * template chosen by whether a customer name and a last day are present. SendAsync checks the
 * number through TryInternational before passing the number and message to WhatsAppHandOff. Say
 * and SayVoucherShare turn the outcomes into one localised sentence for the operator. The class
 * keeps no state, so the methods do not depend on each other's call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Composition;

/// <summary>
/// Gives back an unspent credit balance by WhatsApp.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public static class StoreCreditShare
{
    /// <summary>
    /// Inclusive bounds on the digit count of the string ToDialDigits returns.
    /// </summary>
    private const int MinimumDigits = 11;
    private const int MaximumDigits = 15;

    /// <summary>
    /// Whether <paramref name="phone"/> can be handed to WhatsApp as a number - an operator's own composer, or a caller needing
    /// to know before asking the user for another one.
    /// </summary>
    public static bool TryInternational(string phone, out string international)
    {
        ArgumentNullException.ThrowIfNull(phone);
        string dialable = SupportLink.ToDialDigits(phone, "92");
        // Both the length and every character are checked. A 12-digit result passes and becomes
        // "+" followed by those digits, while a 10-digit result fails and leaves international
        // empty.
        bool good = dialable.Length is >= MinimumDigits and <= MaximumDigits && dialable.All(char.IsAsciiDigit);
        international = good ? "+" + dialable : string.Empty;
        return good;
    }

    /// <summary>The message to put on WhatsApp.</summary>
    public static string Build(ILocaliser localiser, IValueFormatter formatter, string shopName, string customerName, Money amount, DateOnly? lastDay)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // Placeholder names are matched ordinally. customerName must be non-null, since its Length
        // is read below, and "date" is added only when a last day is given.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["customer"] = customerName,
            ["amount"] = formatter.AmountPlain(amount),
            ["shop"] = shopName,
        };

        if (lastDay is { } day)
        {
            values["date"] = formatter.BusinessDate(day);
        }

        // An empty customer name selects the anonymous templates, and having a last day selects
        // the Until variant over None. For example, an empty name with a date gives
        // ShareMessageUntilAnonymous.
        ResourceKey key = (customerName.Length, lastDay.HasValue) switch
        {
            (0, _) => lastDay.HasValue ? StoreCreditStringKeys.ShareMessageUntilAnonymous : StoreCreditStringKeys.ShareMessageNoneAnonymous,
            (_, _) => lastDay.HasValue ? StoreCreditStringKeys.ShareMessageUntil : StoreCreditStringKeys.ShareMessageNone,
        };

        return localiser.Text(key, values);
    }

    /// <summary>
    /// What the operator is left holding after <paramref name="result"/> - the sentence at least says what was done.
    /// </summary>
    public static string SayVoucherShare(ILocaliser localiser, CompletionDocumentResult result, string phone)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(phone);

        // Any outcome other than Done yields the failure sentence, whatever the other flags say.
        if (result.Outcome != CompletionDocumentOutcome.Done)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.ShareFailed);
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["phone"] = phone };

        // The checks run in priority order: pasted, then on the clipboard with the app opened,
        // then not on the clipboard (saved, naming TargetName as the path). The final fallback,
        // copied, covers a clipboard copy where the app did not open.
        if (result.Pasted)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.ShareAttached, values);
        }

        if (result.OnClipboard && result.AppOpened)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.SharePaste, values);
        }

        if (!result.OnClipboard)
        {
            return localiser.Text(StoreCreditVouchersStringKeys.ShareSaved, new Dictionary<string, string>(StringComparer.Ordinal) { ["path"] = result.TargetName });
        }

        return localiser.Text(StoreCreditVouchersStringKeys.ShareCopied);
    }

    /// <summary>Hands the message to WhatsApp with its body already in it.</summary>
    public static async Task<StoreCreditShareResult> SendAsync(Func<TopLevel?> topLevel, string phone, string message)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        ArgumentNullException.ThrowIfNull(message);

        // A null phone is treated as empty, which fails the check, so the caller gets BadNumber
        // instead of an exception and WhatsApp is never opened.
        if (!TryInternational(phone ?? string.Empty, out string international))
        {
            return StoreCreditShareResult.BadNumber;
        }

        // Resumes on the captured synchronisation context after the hand-off.
        bool opened = await WhatsAppHandOff.OpenAsync(topLevel, international, message).ConfigureAwait(true);

        return opened ? StoreCreditShareResult.Opened : StoreCreditShareResult.NotOpened;
    }

    /// <summary>The one honest sentence for each outcome.</summary>
    public static string Say(ILocaliser localiser, StoreCreditShareResult result)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        // NotOpened and any other unlisted value share the fallback sentence.
        return localiser.Text(result switch
        {
            StoreCreditShareResult.Opened => StoreCreditStringKeys.ShareOpened,
            StoreCreditShareResult.BadNumber => StoreCreditStringKeys.ShareBadNumber,
            _ => StoreCreditStringKeys.ShareNotOpened,
        });
    }
}
