using TalroVia.Application.Updates;

namespace TalroVia.Composition;

/// <summary>
/// The folder downloaded installers are kept in (<c>TalroVia-{version}-setup.exe</c>). Pruning
/// deletes every installer whose version is not one to keep; other files are left alone.
/// </summary>
public sealed class UpdateInstallerFolderAdapter : IUpdateInstallerFolder
{
    private const string Prefix = "TalroVia-";
    private const string Suffix = "-setup.exe";
    private readonly string folder;

    /// <param name="folder">The installer folder; it need not exist yet.</param>
    public UpdateInstallerFolderAdapter(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        this.folder = folder;
    }

    /// <inheritdoc />
    public UpdateInstallerPruneResult Prune(IReadOnlyCollection<ReleaseVersion> keep)
    {
        ArgumentNullException.ThrowIfNull(keep);
        List<string> deleted = [];
        List<string> notDeleted = [];
        if (!Directory.Exists(folder)) return new UpdateInstallerPruneResult(deleted, notDeleted);

        foreach (var file in Directory.EnumerateFiles(folder, Prefix + "*" + Suffix))
        {
            var name = Path.GetFileName(file);
            var text = name[Prefix.Length..^Suffix.Length];
            if (ReleaseVersion.TryParse(text, out var version) && keep.Contains(version)) continue;
            try
            {
                File.Delete(file);
                deleted.Add(file);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                notDeleted.Add(file);
            }
        }

        return new UpdateInstallerPruneResult(deleted, notDeleted);
    }
}
