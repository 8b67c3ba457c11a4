/*
 * Request payload carrying the current and the new password for a password change.
 */
namespace Galvaza.Shared.Passwords;

public record ChangePasswordRequestDto(string CurrentPassword, string NewPassword);
