using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Controller that exposes public endpoints for user authentication, registration, and identity management.
/// </summary>
[ApiController]
[Route("auth")]
public class IdentityController : ControllerBase
{
    private readonly IIdentityService _identityService;

    public IdentityController(IIdentityService identityService)
    {
        _identityService = identityService;
    }

    /// <summary>
    /// Authenticates a user and returns a session JWT token.
    /// </summary>
    /// <param name="request">Client login request payload including identity and plain password.</param>
    /// <returns>A session token on success, or an unauthorized response containing error details.</returns>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequestDto request)
    {
        // EffectiveIdentifier is never null. It falls back to Email and then to "", which the
        // service rejects as blank.
        var result = await _identityService.AuthenticateAsync(request.EffectiveIdentifier, request.Password);
        if (!result.Success)
        {
            // The failed attempt that reaches MaxFailedLoginAttempts already reports IsLockedOut.
            // It therefore gets 423 with the "Invalid credentials." message rather than 401.
            if (result.IsLockedOut)
            {
                return StatusCode(StatusCodes.Status423Locked, result.ErrorMessage);
            }
            // Disabled accounts also land here, with their own message.
            return Unauthorized(result.ErrorMessage ?? "Invalid credentials.");
        }

        return Ok(new { token = result.Token, userId = result.UserId });
    }

    /// <summary>
    /// Registers a new user account and returns a session JWT token.
    /// </summary>
    /// <param name="request">Client registration request payload including identifier and plain password.</param>
    /// <returns>A session token on success, or a bad request response containing error details.</returns>
    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] RegisterRequestDto request)
    {
        var result = await _identityService.RegisterAsync(request.EffectiveIdentifier, request.Password);
        if (!result.Success)
        {
            return BadRequest(result.ErrorMessage ?? "Registration failed.");
        }

        return Ok(new { token = result.Token, userId = result.UserId });
    }

    /// <summary>
    /// Changes the password of an authenticated user.
    /// </summary>
    /// <param name="request">Current password and new password request payload.</param>
    /// <returns>Ok on success, or a bad request response on validation failure.</returns>
    [HttpPost("change-password")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequestDto request)
    {
        // Both claim shapes are accepted, whether or not "sub" has been mapped to NameIdentifier.
        // A request with no such claim, or with a non-Guid value, gets 401.
        var idClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? User.FindFirst("sub")?.Value;
        if (string.IsNullOrEmpty(idClaim) || !Guid.TryParse(idClaim, out var userId))
        {
            return Unauthorized("User identifier not found in token.");
        }

        // False covers an unknown or inactive user, a wrong current password, and a new password
        // that breaks the rules. The response does not say which.
        var success = await _identityService.ChangePasswordAsync(userId, request.CurrentPassword, request.NewPassword);
        if (!success)
        {
            return BadRequest("Failed to change password. Verify your current password and password rules.");
        }

        return Ok(new { message = "Password changed successfully." });
    }

    /// <summary>
    /// Resets a user password using a valid reset token.
    /// </summary>
    /// <param name="request">Reset request payload containing email/identifier, reset token, and new password.</param>
    /// <returns>Ok on success, or a bad request response on validation failure.</returns>
    [HttpPost("reset-password")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequestDto request)
    {
        // Every failure gets the same message, so the response does not reveal whether the
        // identifier exists.
        var success = await _identityService.ResetPasswordAsync(request.EffectiveIdentifier, request.ResetToken, request.NewPassword);
        if (!success)
        {
            return BadRequest("Invalid reset token or identifier.");
        }

        return Ok(new { message = "Password reset successfully." });
    }
}
