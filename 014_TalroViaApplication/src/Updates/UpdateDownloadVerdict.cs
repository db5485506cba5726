/*
 * Results of downloading an offered update, covering disk space, download and signature failures.
 */
namespace TalroVia.Application.Updates;

public enum UpdateDownloadVerdict
{
    Downloaded = 1,
    NotOffered = 2,
    NotEnoughDiskSpace = 3,
    DownloadFailed = 4,
    SignatureRejected = 5
}
