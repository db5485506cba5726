/*
 * A single read-only flag a page exposes: whether it may be shown again.
 */
namespace TalroVia.Presentation.Navigation;

public interface IPageKeepGate
{
    bool MayBeShownAgain { get; }
}
