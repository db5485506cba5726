/*
 * Three text notifications named by severity, plus Raise for a full StatusAlert.
 */
namespace TalroVia.Presentation.Status;

public interface INotifier
{
    void Info(string text);

    void Warning(string text);

    void Danger(string text);

    void Raise(StatusAlert alert);
}
