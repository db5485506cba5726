// Stand-in for NetSparkleUpdater (not served by any registry here): the library's message sink.
namespace NetSparkleUpdater.Interfaces;

/// <summary>Receives the library's diagnostic messages.</summary>
public interface ILogger
{
    /// <summary>Writes one message; <paramref name="arguments"/> are its values, not format items.</summary>
    void PrintMessage(string message, params object[] arguments);
}
