/*
 * Prunes the installer folder, keeping the entries for the release versions passed in keep.
 */
namespace TalroVia.Application.Updates;

public interface IUpdateInstallerFolder
{
    UpdateInstallerPruneResult Prune(IReadOnlyCollection<ReleaseVersion> keep);
}
