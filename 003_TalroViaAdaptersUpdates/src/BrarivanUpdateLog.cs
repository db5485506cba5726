using NetSparkleUpdater.Interfaces;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Adapters.Updates;

/// <summary>Relays NetSparkle's own package messages into this app's logger.</summary>
public sealed class BrarivanUpdateLog : ILogger
{
    private const string LogArea = "release.update.client";

    private readonly ILog? diagnostics;

    /// <summary>Creates a relay writing to <paramref name="diagnostics"/>, which may be null.</summary>
    public BrarivanUpdateLog(ILog? diagnostics) => this.diagnostics = diagnostics;

    /// <inheritdoc />
    public void PrintMessage(string message, params object[] arguments)
    {
        // Formatting and writing are skipped unless debug logging is on, so the package's frequent
        // messages cost nothing when logging is quiet.
        if (diagnostics is null || !diagnostics.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        // The arguments are appended in brackets rather than formatted into the message, so braces
        // in a package message cannot cause a FormatException.
        var rendered = arguments is { Length: > 0 } ? message + " [" + string.Join(", ", arguments) + "]" : message;
        diagnostics.Write(LogLevel.Debug, LogArea, "client_message", LogField.Text("message", rendered));
    }
}
