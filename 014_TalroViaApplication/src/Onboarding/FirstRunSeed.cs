namespace TalroVia.Application.Onboarding;

/// <summary>
/// One first-run administrator as gathered from the operator: who he is and the
/// secret he chose.
/// </summary>
/// <remarks>
/// It carries a <see cref="TalroVia.Application.Security.PreparedAdministratorCredentials"/>,
/// the secret already derived into storable form. It does not carry a raw password or PIN.
/// </remarks>
/// <param name="Username">The administrator's user name.</param>
/// <param name="DisplayName">The administrator's display name.</param>
/// <param name="Credentials">The administrator's pre-derived secret, never the raw one.</param>
/// <param name="PinAsDefault">
/// Whether the gathered PIN should also serve as the session's reference secret.
/// Defaults to <see langword="true"/>.
/// </param>
public sealed record FirstRunAdministrator(
    string Username,
    string DisplayName,
    TalroVia.Application.Security.PreparedAdministratorCredentials Credentials,
    bool PinAsDefault = true);

/// <summary>
/// <em>Who</em> the seed is provisioning: the collect-only input for a first run.
/// </summary>
/// <param name="Profile">The gathered business/legal profile.</param>
/// <param name="Preset">The chosen country preset.</param>
/// <param name="TimeZoneId">The operational time zone for the store.</param>
/// <param name="BusinessType">The sector of the business.</param>
/// <param name="Administrator">
/// The first administrator to provision, or <see langword="null"/> when none was supplied.
/// </param>
public sealed record FirstRunSeed(
    TalroVia.Application.Onboarding.Access.AccessBusinessProfile Profile,
    TalroVia.Core.Localisation.CountryPreset Preset,
    string TimeZoneId,
    TalroVia.Application.Onboarding.Access.AccessBusinessType BusinessType,
    FirstRunAdministrator? Administrator = null);
