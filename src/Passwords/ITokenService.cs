namespace Galvaza.Shared.Passwords;

/// <summary>
/// Issues JWT session tokens for authenticated users.
/// </summary>
public interface ITokenService
{
    /// <summary>
    /// Generates a signed session token for the given user.
    /// </summary>
    Task<string> GenerateTokenAsync(Guid userId);
}
