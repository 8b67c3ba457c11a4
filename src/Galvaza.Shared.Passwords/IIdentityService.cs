namespace Galvaza.Shared.Passwords;

/// <summary>
/// Account registration, authentication and password management.
/// </summary>
public interface IIdentityService
{
    /// <summary>
    /// Registers a new application user with an identifier and password.
    /// </summary>
    Task<AuthenticationResult> RegisterAsync(string? identifier, string password);

    /// <summary>
    /// Authenticates a user and returns a session JWT token.
    /// </summary>
    Task<AuthenticationResult> AuthenticateAsync(string? identifier, string? password);

    /// <summary>
    /// Changes the password of an existing user.
    /// </summary>
    Task<bool> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword);

    /// <summary>
    /// Generates a secure, time-limited password reset token for a user.
    /// </summary>
    Task<string?> GeneratePasswordResetTokenAsync(string identifier);

    /// <summary>
    /// Resets a user's password using a signed password reset token.
    /// </summary>
    Task<bool> ResetPasswordAsync(string identifier, string resetToken, string newPassword);

    /// <summary>
    /// Retrieves a user by their unique identifier.
    /// </summary>
    Task<User?> GetUserByIdAsync(Guid userId);
}
