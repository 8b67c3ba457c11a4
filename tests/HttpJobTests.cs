/*
 * Tests registration, login, password change and password reset through the example host over
 * HTTP. They read JSON bodies and, where needed, check the stored user through a service scope.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Galvaza.Shared.Passwords.Tests;

/// <summary>
/// The HTTP jobs through the example host, as a client uses them.
/// </summary>
public class HttpJobTests
{
    private const string Password = "Str0ng!pass";

    /// <summary>
    /// Checking the status first makes a failed request show its status code rather than a JSON
    /// parse error.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Register_ByIdentifierOrEmail_RefusesDuplicateAndWeakPassword()
    {
        // The encryption key is set so that the stored user gets an EncryptedIdentifier, which is
        // decrypted further down.
        using var host = new ExampleHost(("GALVAZA_IDENTITY_ENCRYPTION_KEY", "key"));

        var alice = await JsonAsync(await host.PostAsync("/auth/register", new { identifier = "alice", password = Password }));
        Assert.False(string.IsNullOrEmpty(alice.GetProperty("token").GetString()));
        // Registration by email alone works; the email serves as the identifier.
        var bob = await JsonAsync(await host.PostAsync("/auth/register", new { email = "bob@example.com", password = Password }));

        // " ALICE " is trimmed and lowercased to "alice", so it hashes to the existing identifier
        // and is refused as a duplicate.
        var duplicate = await host.PostAsync("/auth/register", new { identifier = " ALICE ", password = Password });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("already exists", await duplicate.Content.ReadAsStringAsync());

        // "weak" has 4 characters, below the default minimum of 8, and the validator's message is
        // returned in the body.
        var weak = await host.PostAsync("/auth/register", new { identifier = "carol", password = "weak" });
        Assert.Equal(HttpStatusCode.BadRequest, weak.StatusCode);
        Assert.Contains("at least 8 characters", await weak.Content.ReadAsStringAsync());

        var user = await host.WithScopeAsync(sp => sp.GetRequiredService<IIdentityService>().GetUserByIdAsync(bob.GetProperty("userId").GetGuid()));
        Assert.NotNull(user);
        var identifierHasher = host.Services.GetRequiredService<IIdentifierHasher>();
        // The stored row holds the keyed hash of the email, and decrypting EncryptedIdentifier
        // gives the email back.
        Assert.Equal(identifierHasher.HashIdentifier("bob@example.com"), user.IdentifierHash);
        Assert.Equal("bob@example.com", identifierHasher.DecryptIdentifier(user.EncryptedIdentifier!));
    }

    [Fact]
    public async Task Login_ByIdentifierOrEmail_TrimmedAndCaseInsensitive_WrongPasswordIs401()
    {
        using var host = new ExampleHost();
        var registered = await JsonAsync(await host.PostAsync("/auth/register", new { identifier = "alice", password = Password }));

        // The email field with "  ALICE " normalizes to "alice" and finds the same user.
        var login = await JsonAsync(await host.PostAsync("/auth/login", new { email = "  ALICE ", password = Password }));
        Assert.Equal(registered.GetProperty("userId").GetGuid(), login.GetProperty("userId").GetGuid());
        Assert.False(string.IsNullOrEmpty(login.GetProperty("token").GetString()));

        Assert.Equal(HttpStatusCode.Unauthorized, (await host.PostAsync("/auth/login", new { identifier = "alice", password = "Wr0ng!pass" })).StatusCode);
        // An unknown identifier gives the same 401 as a wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.PostAsync("/auth/login", new { identifier = "nobody", password = Password })).StatusCode);
    }

    [Fact]
    public async Task ChangePassword_NeedsBearerToken_CurrentPasswordAndRules()
    {
        using var host = new ExampleHost();
        var registered = await JsonAsync(await host.PostAsync("/auth/register", new { identifier = "alice", password = Password }));
        // The requests carry whatever Authorization header the shared client has at the time of
        // the call.
        var change = (string current, string next) => host.PostAsync("/auth/change-password", new { currentPassword = current, newPassword = next });

        // Without a bearer token, the request is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await change(Password, "N3w!passw0rd")).StatusCode);

        // The header is set on the shared client, so every later request from this host carries
        // the token.
        host.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", registered.GetProperty("token").GetString());
        // A wrong current password and a new password that breaks the rules are both refused with
        // 400, not 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await change("Wr0ng!pass", "N3w!passw0rd")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await change(Password, "weak")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await change(Password, "N3w!passw0rd")).StatusCode);

        // Logging in with the new password confirms that the change was stored.
        await JsonAsync(await host.PostAsync("/auth/login", new { identifier = "alice", password = "N3w!passw0rd" }));
    }

    [Fact]
    public async Task ResetPassword_WithTokenFromLibrary_SetsNewPasswordOnce()
    {
        using var host = new ExampleHost();
        await JsonAsync(await host.PostAsync("/auth/register", new { identifier = "alice", password = Password }));
        // The token is requested for " Alice" and later used with "alice", so both calls normalize
        // the identifier.
        var resetToken = await host.WithScopeAsync(sp => sp.GetRequiredService<IIdentityService>().GeneratePasswordResetTokenAsync(" Alice"));
        var reset = new { identifier = "alice", resetToken, newPassword = "R3set!pass" };

        Assert.Equal(HttpStatusCode.OK, (await host.PostAsync("/auth/reset-password", reset)).StatusCode);
        // Posting the same reset a second time is refused, so a token sets a new password only
        // once.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostAsync("/auth/reset-password", reset)).StatusCode);
        await JsonAsync(await host.PostAsync("/auth/login", new { identifier = "alice", password = "R3set!pass" }));
    }
}
