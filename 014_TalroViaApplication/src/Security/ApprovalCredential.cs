using System.Text;

namespace TalroVia.Application.Security;

/// <summary>
/// What a manager typed in to authorize something: how they entered it, the username, and
/// the secret — PIN digits or a password — held as a read-only memory the caller must clear
/// the moment the exchange ends (the carried-forward plaintext-PIN fix).
/// The secret is never logged, never persisted, never placed in a failure message; an
/// implementation transmits it and discards it.
/// </summary>
public readonly record struct ApprovalCredential(
    ApprovalMethod Method,
    string Username,
    ReadOnlyMemory<char> Secret,
    Guid? ApproverUid = null)
{
    /// <summary>
    /// Replaces the compiler-generated member printer so ToString and logging of a credential show
    /// the secret as asterisks rather than its characters.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Method = ").Append(Method)
            .Append(", Username = ").Append(Username)
            .Append(", Secret = ***")
            .Append(", ApproverUid = ").Append(ApproverUid);
        // True tells the record's ToString that members were written, so it closes with a brace
        // after them.
        return true;
    }
}
