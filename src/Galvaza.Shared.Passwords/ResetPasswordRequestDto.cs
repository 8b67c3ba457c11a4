namespace Galvaza.Shared.Passwords;

/// <summary>
/// Represents a request payload to reset a password with a reset token.
/// </summary>
public record ResetPasswordRequestDto(string? Identifier, string ResetToken, string NewPassword, string? Email = null)
{
    /// <summary>
    /// Gets the effective identifier to reset the password of, fallback to Email if Identifier is not set.
    /// </summary>
    public string EffectiveIdentifier => string.IsNullOrWhiteSpace(Identifier) ? Email ?? string.Empty : Identifier!;
}
