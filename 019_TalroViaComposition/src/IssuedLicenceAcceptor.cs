/*
 * Adapts three delegates given at construction to the issued-licence acceptor interface: each
 * method calls exactly one of them and returns its result unchanged, so all behaviour and state
 * live in whoever builds those delegates.
 */
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

[EditionFeature(Feature.Licensing)]
internal sealed class IssuedLicenceAcceptor : IIssuedLicenceAcceptor
{
    private readonly Func<IssuedLicenceToken, Guid, IssuedLicenceVerdict> accept;
    private readonly Action recordManaged;
    private readonly Func<Guid?> held;

    public IssuedLicenceAcceptor(
        Func<IssuedLicenceToken, Guid, IssuedLicenceVerdict> accept,
        Action recordManaged,
        Func<Guid?> held)
    {
        this.accept = accept;
        this.recordManaged = recordManaged;
        this.held = held;
    }

    public IssuedLicenceVerdict Accept(IssuedLicenceToken token, Guid businessId)
    {
        // A null token throws here, before the delegate runs.
        ArgumentNullException.ThrowIfNull(token);
        return accept(token, businessId);
    }

    public void RecordManagedWithoutLicence() => recordManaged();

    public Guid? HeldBusinessId() => held();
}
