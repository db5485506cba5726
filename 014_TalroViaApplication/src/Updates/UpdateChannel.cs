/*
 * Maps each of the three product editions to a folder name. That folder builds the appcast address
 * and restricts which download URLs the edition's channel admits.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Updates;

public sealed class UpdateChannel
{
    public UpdateChannel(ProductEdition edition)
    {
        // Any other enum value throws, so every constructed channel has a non-empty folder.
        Folder = edition switch
        {
            ProductEdition.Lite => "lite",
            ProductEdition.Basic => "basic",
            ProductEdition.Professional => "professional",
            _ => throw new ArgumentOutOfRangeException(nameof(edition), edition, "Not an edition."),
        };

        Edition = edition;
    }

    public ProductEdition Edition { get; }

    public string Folder { get; }

    public string AppcastUrl => "https://dl.updates.example/" + Folder + "/stable/appcast.xml";

    public bool Admits(string url)
    {
        if (!UpdateOrigin.IsTrusted(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var absolute)) return false;

        var path = absolute.AbsolutePath;
        // The prefix test below runs only on paths that have no percent escapes and no
        // backslashes.
        if (path.Contains('%', StringComparison.Ordinal)) return false;
        if (path.Contains('\\', StringComparison.Ordinal)) return false;

        // For Basic, "/basic/app.zip" passes. "/basicx/app.zip" fails because of the trailing
        // slash in the prefix, and "/lite/basic/app.zip" fails because the match is anchored at
        // the start.
        return path.StartsWith("/" + Folder + "/", StringComparison.Ordinal);
    }
}
