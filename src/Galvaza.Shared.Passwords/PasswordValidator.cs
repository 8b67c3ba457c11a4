/*
 * Checks a password against the length and character-class rules in GalvazaIdentityOptions. It
 * collects the message for every failed rule instead of stopping at the first one. A null or empty
 * password returns only the "required" message.
 */
using Microsoft.Extensions.Options;

namespace Galvaza.Shared.Passwords;

public class PasswordValidator : IPasswordValidator
{
    private readonly GalvazaIdentityOptions _options;

    public PasswordValidator(IOptions<GalvazaIdentityOptions> options)
    {
        _options = options.Value;
    }

    public (bool IsValid, List<string> Errors) Validate(string password)
    {
        var errors = new List<string>();

        if (string.IsNullOrEmpty(password))
        {
            errors.Add("Password is required.");
            return (false, errors);
        }

        if (password.Length < _options.RequiredMinLength)
        {
            errors.Add($"Password must be at least {_options.RequiredMinLength} characters long.");
        }

        // char.IsDigit, IsLower and IsUpper accept any Unicode digit or letter, not only the ASCII
        // ranges named in the messages.
        if (_options.RequireDigit && !password.Any(char.IsDigit))
        {
            errors.Add("Password must contain at least one digit ('0'-'9').");
        }

        if (_options.RequireLowercase && !password.Any(char.IsLower))
        {
            errors.Add("Password must contain at least one lowercase letter ('a'-'z').");
        }

        if (_options.RequireUppercase && !password.Any(char.IsUpper))
        {
            errors.Add("Password must contain at least one uppercase letter ('A'-'Z').");
        }

        // Spaces and punctuation count as non-alphanumeric; for example, "Abcdefg1" fails only
        // this rule.
        if (_options.RequireNonAlphanumeric && !password.Any(ch => !char.IsLetterOrDigit(ch)))
        {
            errors.Add("Password must contain at least one non-alphanumeric character.");
        }

        return (errors.Count == 0, errors);
    }
}
