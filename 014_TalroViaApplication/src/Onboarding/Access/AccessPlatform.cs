namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The computer's platform as the local application knows it, named here rather
/// than taken from <c>OperatingSystem</c> so that this contract means the same
/// set of machines on both editions and both call doors.
///
/// Named because the constraint classes sent to the server are
/// <c>windows_build</c>, <c>macos_version</c>, <c>ubuntu_version</c> and
/// <c>linux_version</c>, and a platform falls back to its generic class when
/// its own would fail safe (PROTOCOL.md §chk_*).
/// </summary>
public enum AccessPlatform
{
    /// <summary>
    /// Kept apart from the runtime's own platform check so the set of machines means the same on
    /// both editions; each maps to a constraint class sent to the server.
    /// </summary>
    Windows = 1,
    MacOs = 2,
    Linux = 3,
}
