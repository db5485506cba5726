/*
 * Declares a single synchronous Run hook for when first run completes.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IFirstRunCompletionHooks
{
    void Run();
}
