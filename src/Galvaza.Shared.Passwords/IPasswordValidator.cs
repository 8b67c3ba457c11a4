namespace Galvaza.Shared.Passwords;

/// <summary>
/// Checks a password against the configured password rules.
/// </summary>
public interface IPasswordValidator
{
    /// <summary>
    /// Validates a password and returns every rule it breaks.
    /// </summary>
    (bool IsValid, List<string> Errors) Validate(string password);
}
