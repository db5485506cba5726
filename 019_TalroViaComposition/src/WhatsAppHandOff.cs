using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Help;

namespace TalroVia.Composition;

/// <summary>
/// Ships the words and the chat to WhatsApp: the operating system is asked to open the app's own
/// link first and the web link after it, each carrying the message. A number that yields no chat
/// link opens the chooser, where the operator picks the contact.
/// </summary>
[EditionFeature(Feature.WhatsAppDocuments)]
internal static class WhatsAppHandOff
{
    /// <summary>The app's send link without a number, so WhatsApp asks whom to send to.</summary>
    private const string ChooserAppLink = "whatsapp://send?text=";

    /// <summary>The web link without a number: the same chooser where the app's scheme goes unanswered.</summary>
    private const string ChooserWebLink = "https://wa.me/?text=";

    /// <summary>Opens the chat for <paramref name="phone"/> with <paramref name="message"/> waiting;
    /// false when the number yields no chat link or neither link was launched.</summary>
    internal static async Task<bool> OpenAsync(Func<TopLevel?> topLevel, string phone, string message)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        ArgumentNullException.ThrowIfNull(phone);
        ArgumentNullException.ThrowIfNull(message);
        if (!SupportLink.TryWhatsAppUris(phone, out Uri? app, out Uri? web) || app is null || web is null)
        {
            return false;
        }

        var encoded = Uri.EscapeDataString(message);
        // The app link already carries a query, so the text joins it with '&'; the web link takes '?'.
        return await LaunchFirstAsync(topLevel,
            new Uri(app.AbsoluteUri + "&text=" + encoded, UriKind.Absolute),
            new Uri(web.AbsoluteUri + "?text=" + encoded, UriKind.Absolute)).ConfigureAwait(true);
    }

    /// <summary>Opens WhatsApp with <paramref name="message"/> and no recipient, so the operator
    /// picks the chat; false when the link was not launched.</summary>
    internal static async Task<bool> OpenChooserAsync(Func<TopLevel?> topLevel, string message)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        ArgumentNullException.ThrowIfNull(message);
        var encoded = Uri.EscapeDataString(message);
        // The app's scheme is never offered alone: a system may claim it and do nothing.
        return await LaunchFirstAsync(topLevel,
            new Uri(ChooserAppLink + encoded, UriKind.Absolute),
            new Uri(ChooserWebLink + encoded, UriKind.Absolute)).ConfigureAwait(true);
    }

    /// <summary>Launches the links in order and stops at the first the system accepts.</summary>
    private static async Task<bool> LaunchFirstAsync(Func<TopLevel?> topLevel, params Uri[] links)
    {
        var launcher = new AvaloniaExternalLauncher(topLevel);
        foreach (var link in links)
        {
            if (await launcher.LaunchAsync(link).ConfigureAwait(true))
            {
                return true;
            }
        }

        return false;
    }
}
