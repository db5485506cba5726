// Stand-in for NetSparkleUpdater (not served by any registry here): reads an appcast's XML.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.AppCastHandlers;

/// <summary>
/// Reads a Sparkle-style RSS appcast. Each <c>channel/item</c> becomes an <see cref="AppCastItem"/>:
/// <code>
/// &lt;rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"&gt;
///   &lt;channel&gt;
///     &lt;item&gt;
///       &lt;description&gt;notes&lt;/description&gt;
///       &lt;sparkle:criticalUpdate /&gt;   (optional)
///       &lt;enclosure url="https://…" length="1234" sparkle:version="1.2.3" sparkle:signature="base64" /&gt;
///     &lt;/item&gt;
///   &lt;/channel&gt;
/// &lt;/rss&gt;
/// </code>
/// The version may also stand as an item element <c>&lt;sparkle:version&gt;</c>.
/// </summary>
public sealed class XMLAppCastGenerator
{
    /// <summary>The Sparkle namespace the appcast's own elements and attributes use.</summary>
    public static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    private readonly ILogger? logger;

    /// <summary>Creates a reader that reports to <paramref name="logger"/>, which may be null.</summary>
    public XMLAppCastGenerator(ILogger? logger) => this.logger = logger;

    /// <summary>Parses <paramref name="appCastXml"/>.</summary>
    /// <exception cref="XmlException">The text is not well-formed XML or carries a DTD.</exception>
    /// <exception cref="FormatException">The document is not an appcast, or an item lacks its enclosure or version.</exception>
    public AppCast DeserializeAppCast(string appCastXml)
    {
        ArgumentNullException.ThrowIfNull(appCastXml);
        XDocument document;
        // DTDs are refused, so no entity expansion or external fetch can happen while reading.
        using (var reader = XmlReader.Create(new StringReader(appCastXml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
        {
            document = XDocument.Load(reader);
        }

        var channel = document.Root is { Name.LocalName: "rss" } root ? root.Element("channel") : null;
        if (channel is null)
        {
            throw new FormatException("The document is not an RSS appcast.");
        }

        var appcast = new AppCast();
        foreach (var item in channel.Elements("item"))
        {
            var enclosure = item.Element("enclosure") ?? throw new FormatException("An appcast item has no enclosure.");
            var url = (string?)enclosure.Attribute("url");
            var version = (string?)enclosure.Attribute(Sparkle + "version") ?? (string?)item.Element(Sparkle + "version");
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(version))
            {
                throw new FormatException("An appcast item has no download address or no version.");
            }

            long.TryParse((string?)enclosure.Attribute("length"), NumberStyles.None, CultureInfo.InvariantCulture, out var length);
            appcast.Items.Add(new AppCastItem
            {
                Version = version.Trim(),
                DownloadLink = url.Trim(),
                UpdateSize = length,
                IsCriticalUpdate = item.Element(Sparkle + "criticalUpdate") is not null
                    || string.Equals((string?)enclosure.Attribute(Sparkle + "criticalUpdate"), "true", StringComparison.OrdinalIgnoreCase),
                Description = (string?)item.Element("description"),
                DownloadSignature = (string?)enclosure.Attribute(Sparkle + "signature"),
            });
        }

        logger?.PrintMessage("Appcast read", appcast.Items.Count);
        return appcast;
    }
}
