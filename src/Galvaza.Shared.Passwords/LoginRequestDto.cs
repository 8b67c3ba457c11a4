namespace Galvaza.Shared.Passwords;

/// <summary>
/// Represents a request payload to authenticate a user.
/// </summary>
public record LoginRequestDto(string? Identifier, string? Password, string? Email = null)
{
    /// <summary>
    /// Gets the effective identifier to log in with, fallback to Email if Identifier is not set.
    /// </summary>
    public string EffectiveIdentifier => string.IsNullOrWhiteSpace(Identifier) ? Email ?? string.Empty : Identifier!;
}
