namespace TalroVia.Core.Security;

/// <summary>
/// Which kind of secret a stored credential proves: a password or a PIN.
/// </summary>
/// <remarks>
/// The numbers travel in branch credential replication and are stored with each verifier, so they
/// never move; zero is no method, and a reader refuses it. They follow the approval methods'
/// numbering, PIN first.
/// </remarks>
public enum CredentialMethod
{
	/// <summary>A short numeric PIN, judged by the PIN rule.</summary>
	Pin = 1,

	/// <summary>A password, judged by the password rule.</summary>
	Password = 2,
}
