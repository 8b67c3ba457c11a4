/*
 * Checks login lockout, disabled accounts and reset token validation on an ExampleHost. Some tests
 * post login requests over HTTP; others open a service scope to add users directly or to call
 * IIdentityService.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace Galvaza.Shared.Passwords.Tests;

/// <summary>
/// The rules that login and password reset rest on: lockout, disabled accounts, reset token checks.
/// </summary>
public class AccountRuleTests
{
    private const string Password = "Str0ng!pass";

    /// <summary>
    /// Always logs in as "alice" and returns only the status code.
    /// </summary>
    private static async Task<HttpStatusCode> LoginAsync(ExampleHost host, string password)
        => (await host.PostAsync("/auth/login", new { identifier = "alice", password })).StatusCode;

    /// <summary>
    /// Adds a user straight to the database, with a placeholder password hash.
    /// </summary>
    private static Task<User> AddUserAsync(ExampleHost host, string identifier, bool isActive = true) => host.WithScopeAsync(async sp =>
    {
        // The identifier is stored only as its keyed hash. Hashing it with the host's own
        // IIdentifierHasher, which uses the host's pepper, lets later lookups by "alice" find this
        // row.
        var user = new User { IdentifierHash = sp.GetRequiredService<IIdentifierHasher>().HashIdentifier(identifier), PasswordHash = "hash", Salt = "salt", IsActive = isActive };
        var db = sp.GetRequiredService<IdentityContext>();
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user;
    });

    [Fact]
    public async Task Lockout_AtMaxFailedAttempts_CountClearedByGoodLogin()
    {
        using var host = new ExampleHost(("GALVAZA_IDENTITY_MAX_FAILED_ATTEMPTS", "2"));
        await host.PostAsync("/auth/register", new { identifier = "alice", password = Password });

        // With a limit of 2, this wrong password brings the failed count to 1 and gives 401. The
        // good login that follows clears the count to 0.
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginAsync(host, "Wr0ng!pass"));
        Assert.Equal(HttpStatusCode.OK, await LoginAsync(host, Password));
        Assert.Equal(HttpStatusCode.Unauthorized, await LoginAsync(host, "Wr0ng!pass"));
        // This is the second failure since the count was cleared, so it reaches the limit of 2 and
        // gives 423. The correct password is then refused with 423 as well.
        Assert.Equal((HttpStatusCode)423, await LoginAsync(host, "Wr0ng!pass"));
        Assert.Equal((HttpStatusCode)423, await LoginAsync(host, Password));
    }

    [Fact]
    public async Task Lockout_Disabled_NeverLocks()
    {
        using var host = new ExampleHost(("GALVAZA_IDENTITY_MAX_FAILED_ATTEMPTS", "1"));
        // Lockout is switched off on the running host's options, so a wrong password at a limit of
        // 1 still gives 401 rather than 423.
        host.Services.GetRequiredService<GalvazaIdentityOptions>().EnableLockout = false;
        await host.PostAsync("/auth/register", new { identifier = "alice", password = Password });

        Assert.Equal(HttpStatusCode.Unauthorized, await LoginAsync(host, "Wr0ng!pass"));
    }

    [Fact]
    public async Task DisabledAccount_IsRefused()
    {
        using var host = new ExampleHost();
        await AddUserAsync(host, "alice", isActive: false);

        var response = await host.PostAsync("/auth/login", new { identifier = "alice", password = Password });
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // The body names the disabled state, which shows the refusal comes from IsActive and not
        // from the placeholder password hash.
        Assert.Contains("disabled", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ResetToken_RefusedWhenTamperedExpiredOrForAnotherIdentifier()
    {
        using var host = new ExampleHost();
        await AddUserAsync(host, "alice");
        await AddUserAsync(host, "bob");
        await AddUserAsync(host, "carol", isActive: false);
        using var scope = host.Services.CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityService>();
        // No token is issued for an unknown identifier or for an inactive account.
        Assert.Null(await identity.GeneratePasswordResetTokenAsync("nobody"));
        Assert.Null(await identity.GeneratePasswordResetTokenAsync("carol"));
        string token = (await identity.GeneratePasswordResetTokenAsync("alice"))!;

        // As this test reads it, the token is Base64 of colon-separated text: identifying fields,
        // then the issue time in ticks, then a hex HMAC-SHA256 signature.
        var parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split(':');
        // Adding one tick changes the signed content without re-signing it, so the signature no
        // longer matches.
        parts[2] = (long.Parse(parts[2]) + 1).ToString();
        string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(':', parts)));

        // Signed with the pepper as the library signs, but issued 25 hours ago.
        string content = $"{parts[0]}:{parts[1]}:{DateTime.UtcNow.AddHours(-25).Ticks}";
        // Signing with the host's pepper makes this token valid in every respect except its age,
        // so its refusal shows the age check on its own.
        byte[] signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(host.Services.GetRequiredService<GalvazaIdentityOptions>().Pepper), Encoding.UTF8.GetBytes(content));
        string expired = Convert.ToBase64String(Encoding.UTF8.GetBytes(content + ":" + Convert.ToHexString(signature)));

        Assert.False(await identity.ResetPasswordAsync("alice", tampered, "R3set!pass"));
        Assert.False(await identity.ResetPasswordAsync("alice", expired, "R3set!pass"));
        // The genuine token for alice is refused for bob, so the token is bound to its identifier.
        Assert.False(await identity.ResetPasswordAsync("bob", token, "R3set!pass"));
        // The earlier refusals, including bob's attempt with this same token, did not use it up.
        Assert.True(await identity.ResetPasswordAsync("alice", token, "R3set!pass"));
    }
}
