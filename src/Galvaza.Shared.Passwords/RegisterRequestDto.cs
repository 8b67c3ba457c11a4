namespace Galvaza.Shared.Passwords;

/// <summary>
/// Represents a request payload to register a new user.
/// </summary>
public record RegisterRequestDto(string? Identifier, string? Password, string? Email = null)
{
    /// <summary>
    /// Gets the effective identifier to register with, fallback to Email if Identifier is not set.
    /// </summary>
    public string EffectiveIdentifier => string.IsNullOrWhiteSpace(Identifier) ? Email ?? string.Empty : Identifier!;
}
