using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The netsh arguments that restore this install's inbound firewall rules.
/// </summary>
[EditionFeature(Feature.LanSync)]
public static class FirewallRepairPlan
{
    // The characters the Windows command interpreter treats as structure, plus both
    // line-break characters. None of them can occur in a file system path.
    private static readonly System.Buffers.SearchValues<char> Forbidden =
        System.Buffers.SearchValues.Create("\"&|<>^%\r\n".AsSpan());

    /// <summary>
    /// The path is later wrapped in double quotes on a command line. Any quote or interpreter
    /// metacharacter in it could end the argument early, so such a path is refused.
    /// </summary>
    public static bool IsSafeExecutablePath(string? executablePath) =>
        !string.IsNullOrWhiteSpace(executablePath)
        && executablePath.AsSpan().IndexOfAny(Forbidden) < 0;

    /// <summary>
    /// Deletes the old rules and adds the discovery and sync rules for this program.
    /// Throws rather than returns null when given an unsafe path.
    /// </summary>
    public static IReadOnlyList<string> Build(string executablePath)
    {
        // This check runs before any string is built, so an unsafe path never yields partial
        // arguments.
        if (!IsSafeExecutablePath(executablePath))
            throw new ArgumentException("The executable path is empty or contains a character that cannot be put on a command line.", nameof(executablePath));

        string program = "program=\"" + executablePath + "\"";

        // Deletes must come before adds. Otherwise the name=all delete would also remove the two
        // rules just added, since it matches every inbound rule for this program.
        return
        [
            "advfirewall firewall delete rule name=\"TalroVia LAN discovery\"",
            "advfirewall firewall delete rule name=\"TalroVia LAN sync\"",
            // Any other inbound rule left behind for this program.
            "advfirewall firewall delete rule name=all dir=in " + program,
            "advfirewall firewall add rule name=\""
                + "TalroVia LAN discovery"
                + "\" dir=in action=allow protocol=UDP localport=" + 47707.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " profile=private,domain remoteip=localsubnet " + program + " enable=yes",
            "advfirewall firewall add rule name=\""
                + "TalroVia LAN sync"
                + "\" dir=in action=allow protocol=TCP localport=" + 47708.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " profile=private,domain remoteip=localsubnet " + program + " enable=yes",
        ];
    }
}
