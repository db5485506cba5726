using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Settings;
using TalroVia.Domain.Security;

namespace TalroVia.Composition;

/// <summary>
/// What startup learns about a local file before any persistence service exists:
/// whether its access envelope is sealed, whether that inquiry is decisive, and — only when
/// the envelope opens under the sealed key — what the wizard recorded. The hint is consumed
/// once by the route decision; later surfaces keep reading the database through the now-open
/// connection.
/// </summary>
internal sealed record StartupFacts(
    DatastoreSeal Seal,
    StoredAccessSetup? Access,
    OnboardingProgress Onboarding,
    IReadOnlyList<User> Users,
    BusinessProfile? Profile,
    SignInStartupFacts SignIn);
