/*
 * Three staff enums (invitation state, role and user status), each with its first member at value
 * 0.
 */
namespace TelmeZo.Contracts;
public enum StaffInvitationState
{
    Pending,
    Sent,
    Failed,
}

public enum StaffRole
{
    Owner,
    Support,
    Partner,
}

public enum StaffUserStatus
{
    Active,
    Disabled,
}
