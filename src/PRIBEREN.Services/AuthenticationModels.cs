/*
 * Describes a sign-in outcome: a status and message, optionally with the user's identity, roles
 * and permissions or a lockout time.
 */
namespace PRIBEREN.Services;

public sealed record AuthenticatedUserDto(
    int UserId,
    string UserName,
    string FullName,
    bool IsMasterAccount,
    string[] Roles,
    string[] Permissions);

public sealed record AuthenticationResult(
    AuthenticationStatus Status,
    string Message,
    AuthenticatedUserDto? User = null,
    System.DateTime? LockedUntilUtc = null,
    string? PasswordChangeTicket = null)
{
    /// <summary>
    /// A Success status without a user still counts as failure.
    /// </summary>
    public bool IsSuccess => Status == AuthenticationStatus.Success && User is not null;
}
