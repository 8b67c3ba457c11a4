using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Core identity service that orchestrates account registration and authentication.
/// </summary>
public class IdentityService : IIdentityService
{
    private readonly IdentityContext _db;
    private readonly IIdentifierHasher _identifierHasher;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IPasswordValidator _passwordValidator;
    private readonly ITokenService _tokenService;
    private readonly GalvazaIdentityOptions _options;

    public IdentityService(
        IdentityContext db,
        IIdentifierHasher identifierHasher,
        IPasswordHasher passwordHasher,
        IPasswordValidator passwordValidator,
        ITokenService tokenService,
        IOptions<GalvazaIdentityOptions> options)
    {
        _db = db;
        _identifierHasher = identifierHasher;
        _passwordHasher = passwordHasher;
        _passwordValidator = passwordValidator;
        _tokenService = tokenService;
        _options = options.Value;
    }

    /// <summary>
    /// Registers a new application user with an identifier (email, username, or phone) and password.
    /// </summary>
    /// <param name="identifier">The unique login identifier of the user.</param>
    /// <param name="password">The selected plain-text password.</param>
    /// <returns>A successful authentication result containing the newly issued JWT token,
    /// or a failed result containing an error message if validation or uniqueness fails.</returns>
    public async Task<AuthenticationResult> RegisterAsync(string? identifier, string password)
    {
        // Input is checked before any database access. Password rule errors are joined into one
        // space-separated message.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return new AuthenticationResult(false, ErrorMessage: "Identifier cannot be empty.");
        }

        var (isValid, errors) = _passwordValidator.Validate(password);
        if (!isValid)
        {
            return new AuthenticationResult(false, ErrorMessage: string.Join(" ", errors));
        }

        // 1. Generate hash of identifier for unique lookup without storing plaintext
        string identifierHash = _identifierHasher.HashIdentifier(identifier);

        // 2. Check if user exists
        var existingUser = await _db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.IdentifierHash == identifierHash);

        if (existingUser != null)
        {
            return new AuthenticationResult(false, ErrorMessage: "User with this identifier already exists.");
        }

        // 3. Hash password and encrypt identifier
        var (passwordHash, salt) = _passwordHasher.HashPassword(password);
        string encryptedIdentifier = _identifierHasher.EncryptIdentifier(identifier);

        var user = new User
        {
            IdentifierHash = identifierHash,
            EncryptedIdentifier = encryptedIdentifier,
            PasswordHash = passwordHash,
            Salt = salt
        };

        // 4. Save user
        _db.Users.Add(user);
        // The token is issued only after the save succeeds, so a failed insert never produces a
        // token.
        await _db.SaveChangesAsync();

        // 5. Generate token
        var token = await _tokenService.GenerateTokenAsync(user.Id);

        return new AuthenticationResult(true, Token: token, UserId: user.Id);
    }

    /// <summary>
    /// Authenticates a user and returns a session JWT token.
    /// </summary>
    /// <param name="identifier">The login identifier of the user.</param>
    /// <param name="password">The plain-text password provided.</param>
    /// <returns>A successful authentication result containing the session token and user ID,
    /// or a failed result if the credentials are invalid.</returns>
    public async Task<AuthenticationResult> AuthenticateAsync(string? identifier, string? password)
    {
        // Blank input and an unknown identifier return the same message.
        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(password))
        {
            return new AuthenticationResult(false, ErrorMessage: "Invalid credentials.");
        }

        string identifierHash = _identifierHasher.HashIdentifier(identifier);

        // Tracked on purpose: the lockout counters and LastLoginAt are changed and saved below.
        var user = await _db.Users
            .FirstOrDefaultAsync(u => u.IdentifierHash == identifierHash);

        if (user == null)
        {
            return new AuthenticationResult(false, ErrorMessage: "Invalid credentials.");
        }

        // Disabled and locked-out accounts are rejected before the password is checked, so these
        // attempts never change the failure count.
        if (!user.IsActive)
        {
            return new AuthenticationResult(false, ErrorMessage: "Account is disabled.");
        }

        // Check lockout
        if (user.LockoutEnd != null && user.LockoutEnd > DateTime.UtcNow)
        {
            return new AuthenticationResult(false, ErrorMessage: "Account is locked out. Please try again later.", IsLockedOut: true);
        }

        // Verify password
        bool isPasswordValid = _passwordHasher.VerifyPassword(password, user.PasswordHash, user.Salt);

        if (!isPasswordValid)
        {
            // With lockout disabled, failed attempts are neither counted nor saved.
            if (_options.EnableLockout)
            {
                // The counter is not reset when the lock is set. With the defaults (5 attempts, 15
                // minutes), the fifth failure locks the account. The first failure after the lock
                // expires makes the count 6 and locks it again at once.
                user.FailedLoginAttempts++;
                if (user.FailedLoginAttempts >= _options.MaxFailedLoginAttempts)
                {
                    user.LockoutEnd = DateTime.UtcNow.AddMinutes(_options.LockoutDurationMinutes);
                }
                await _db.SaveChangesAsync();
            }

            // Reports IsLockedOut on the attempt that set the lock.
            return new AuthenticationResult(false, ErrorMessage: "Invalid credentials.",
                IsLockedOut: user.LockoutEnd != null && user.LockoutEnd > DateTime.UtcNow);
        }

        // Successful login - clear lockout state
        user.FailedLoginAttempts = 0;
        // A successful login clears both the counter and any expired lock.
        user.LockoutEnd = null;
        user.LastLoginAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // Generate JWT token
        var token = await _tokenService.GenerateTokenAsync(user.Id);

        return new AuthenticationResult(true, Token: token, UserId: user.Id);
    }

    /// <summary>
    /// Changes the password of an existing user.
    /// </summary>
    /// <param name="userId">The unique ID of the user.</param>
    /// <param name="currentPassword">The current password to verify.</param>
    /// <param name="newPassword">The desired new password.</param>
    /// <returns>True on success; false on validation failure or incorrect password.</returns>
    public async Task<bool> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword)
    {
        // FindAsync returns a tracked entity, so the hash change below is saved by
        // SaveChangesAsync.
        var user = await _db.Users.FindAsync(userId);
        if (user == null || !user.IsActive) return false;

        // The current password is checked before the new one's rules. Every failure collapses to
        // false.
        if (!_passwordHasher.VerifyPassword(currentPassword, user.PasswordHash, user.Salt))
        {
            return false;
        }

        var (isValid, _) = _passwordValidator.Validate(newPassword);
        if (!isValid) return false;

        var (newHash, newSalt) = _passwordHasher.HashPassword(newPassword);
        // A new hash invalidates every outstanding reset token, since those embed the old hash.
        user.PasswordHash = newHash;
        user.Salt = newSalt;

        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Generates a secure, time-limited password reset token for a user.
    /// </summary>
    /// <param name="identifier">The identifier of the user requesting a password reset.</param>
    /// <returns>A Base64-encoded, HMAC-SHA256 signed reset token if the user is found and active; otherwise null.</returns>
    public async Task<string?> GeneratePasswordResetTokenAsync(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return null;

        string identifierHash = _identifierHasher.HashIdentifier(identifier);
        var user = await _db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.IdentifierHash == identifierHash);

        // Returns null for blank, unknown and inactive identifiers alike.
        if (user == null || !user.IsActive) return null;

        // Reset token content: userId:passwordHash:timestampTicks
        string tokenContent = $"{user.Id}:{user.PasswordHash}:{DateTime.UtcNow.Ticks}";
        // The pepper is the HMAC key; with the random default, tokens last only as long as the
        // process. The token embeds the current hash, so it works once: a reset or password change
        // replaces that hash. It also relies on PasswordHash holding no ':'. Otherwise
        // ResetPasswordAsync splits it into more than four parts and rejects it.
        byte[] secretBytes = Encoding.UTF8.GetBytes(_options.Pepper);
        byte[] contentBytes = Encoding.UTF8.GetBytes(tokenContent);

        byte[] signature = HMACSHA256.HashData(secretBytes, contentBytes);
        // Format before Base64 is "{userId}:{passwordHash}:{ticks}:{HEX}". The signature covers
        // only the first three fields.
        string signedToken = tokenContent + ":" + Convert.ToHexString(signature);

        return Convert.ToBase64String(Encoding.UTF8.GetBytes(signedToken));
    }

    /// <summary>
    /// Resets a user's password using a signed password reset token.
    /// </summary>
    /// <param name="identifier">The identifier of the user.</param>
    /// <param name="resetToken">The reset token generated by <see cref="GeneratePasswordResetTokenAsync"/>.</param>
    /// <param name="newPassword">The new password to set.</param>
    /// <returns>True on success; false on validation failure or invalid token.</returns>
    public async Task<bool> ResetPasswordAsync(string identifier, string resetToken, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(resetToken)) return false;

        // Rules are checked first, so an invalid new password costs no lookup and never consumes
        // the token.
        var (isValid, _) = _passwordValidator.Validate(newPassword);
        if (!isValid) return false;

        string identifierHash = _identifierHasher.HashIdentifier(identifier);
        var user = await _db.Users
            .FirstOrDefaultAsync(u => u.IdentifierHash == identifierHash);

        if (user == null || !user.IsActive) return false;

        try
        {
            // Malformed Base64, Guid, tick count or hex throws, and the catch below turns that
            // into false.
            string decodedToken = Encoding.UTF8.GetString(Convert.FromBase64String(resetToken));
            var parts = decodedToken.Split(':');
            if (parts.Length != 4) return false;

            Guid tokenUserId = Guid.Parse(parts[0]);
            string tokenPasswordHash = parts[1];
            long ticks = long.Parse(parts[2]);
            string signature = parts[3];

            // Binding to the current hash means a used or superseded token fails here.
            if (tokenUserId != user.Id || tokenPasswordHash != user.PasswordHash)
            {
                return false;
            }

            DateTime issuedAt = new DateTime(ticks, DateTimeKind.Utc);
            // A token is valid for 24 hours from issue.
            if ((DateTime.UtcNow - issuedAt) > TimeSpan.FromHours(24))
            {
                return false; // Reset token expired
            }

            // Verify signature
            string tokenContent = $"{parts[0]}:{parts[1]}:{parts[2]}";
            // The signature is recomputed over the received text, so any change to those three
            // fields breaks it.
            byte[] secretBytes = Encoding.UTF8.GetBytes(_options.Pepper);
            byte[] contentBytes = Encoding.UTF8.GetBytes(tokenContent);
            byte[] expectedSignature = HMACSHA256.HashData(secretBytes, contentBytes);

            // FixedTimeEquals returns false when the lengths differ and compares without an early
            // exit.
            if (!CryptographicOperations.FixedTimeEquals(expectedSignature, Convert.FromHexString(signature)))
            {
                return false;
            }

            // Apply the password update
            var (newHash, newSalt) = _passwordHasher.HashPassword(newPassword);
            user.PasswordHash = newHash;
            user.Salt = newSalt;
            // A reset also clears any lockout, so the new password works at once.
            user.FailedLoginAttempts = 0;
            user.LockoutEnd = null;

            await _db.SaveChangesAsync();
            return true;
        }
        catch
        {
            // This also covers exceptions from SaveChangesAsync; the caller only ever sees false.
            return false;
        }
    }

    /// <summary>
    /// Retrieves a user by their unique identifier.
    /// </summary>
    /// <param name="userId">The unique ID of the user.</param>
    /// <returns>The matching user entity if found; otherwise null.</returns>
    public async Task<User?> GetUserByIdAsync(Guid userId)
    {
        return await _db.Users.FindAsync(userId);
    }
}
