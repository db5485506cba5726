/*
 * Results of checking for an update, from up to date through not a release build.
 */
namespace TalroVia.Application.Updates;

public enum UpdateCheckVerdict
{
    UpToDate = 1,
    UpdateAvailable = 2,
    Unreachable = 3,
    Untrusted = 4,
    Malformed = 5,
    NotAReleaseBuild = 6
}
