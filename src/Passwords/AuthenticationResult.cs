/*
 * Outcome of an authentication attempt: a success flag plus an optional token, user id, error
 * message and lockout flag.
 */
namespace Galvaza.Shared.Passwords;

public record AuthenticationResult(bool Success, string? Token = null, Guid? UserId = null, string? ErrorMessage = null, bool IsLockedOut = false);
