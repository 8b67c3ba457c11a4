/*
 * Builds one GalvazaIdentityOptions object when the services are registered and hands it to every
 * Galvaza identity service. The delegate overload fills a fresh options object and registers that
 * instance both directly and wrapped in IOptions. It then registers a factory that picks a
 * signing-credentials provider the first time one is resolved. The configuration overload only
 * maps configuration keys onto the options and then goes through the delegate overload. Hashers
 * and the validator are singletons, while the token and identity services are scoped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Extension methods to easily register Galvaza identity services into a DI container.
/// </summary>
public static class GalvazaIdentityServiceCollectionExtensions
{
    /// <summary>
    /// Registers the necessary password, cryptography, and token services for Galvaza authentication.
    /// </summary>
    public static IServiceCollection AddGalvazaIdentity(this IServiceCollection services, Action<GalvazaIdentityOptions>? configureOptions = null)
    {
        var options = new GalvazaIdentityOptions();
        configureOptions?.Invoke(options);

        // Both registrations share the one instance, so code that takes IOptions and code that
        // takes the options class directly see the same values, fixed once registration is done.
        services.AddSingleton<IOptions<GalvazaIdentityOptions>>(Options.Create(options));
        services.AddSingleton<GalvazaIdentityOptions>(options);

        services.AddSingleton<ISigningCredentialsProvider>(sp =>
        {
            var opt = sp.GetRequiredService<GalvazaIdentityOptions>();
            // PemContent wins over PemPath when both are set; when neither is set, an ephemeral
            // provider is used.
            if (!string.IsNullOrWhiteSpace(opt.PemContent))
            {
                return new RsaSigningCredentialsProviderFromContent(opt.PemContent, opt.Issuer, opt.Audience);
            }
            else if (!string.IsNullOrWhiteSpace(opt.PemPath))
            {
                return new RsaSigningCredentialsProvider(opt.PemPath, opt.Issuer, opt.Audience);
            }
            else
            {
                return new EphemeralSigningCredentialsProvider(opt.Issuer, opt.Audience);
            }
        });

        services.AddSingleton<IPasswordHasher, PasswordHasher>();
        services.AddSingleton<IPasswordValidator, PasswordValidator>();
        services.AddSingleton<IIdentifierHasher, IdentifierHasher>();
        services.AddScoped<ITokenService, TokenService>();
        services.AddScoped<IIdentityService, IdentityService>();

        return services;
    }

    /// <summary>
    /// Registers the Galvaza identity services with options read from configuration.
    /// </summary>
    public static IServiceCollection AddGalvazaIdentity(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        return services.AddGalvazaIdentity(options =>
        {
            options.PemPath = config["GALVAZA_IDENTITY_KEY_PATH"];
            // Missing keys fall back to the same defaults as the options class, and Pepper keeps
            // the random value generated when the options object was constructed.
            options.Issuer = config["GALVAZA_IDENTITY_ISSUER"] ?? "Galvaza.Shared.Passwords";
            options.Audience = config["GALVAZA_IDENTITY_AUDIENCE"] ?? "Galvaza.Shared.Clients";
            options.Pepper = config["GALVAZA_IDENTITY_PEPPER"] ?? options.Pepper;
            options.EncryptionKey = config["GALVAZA_IDENTITY_ENCRYPTION_KEY"];
            // Absent or unparsable numbers leave the defaults in place; for example, a value of
            // "abc" keeps TokenExpirationDays at 7.
            if (int.TryParse(config["GALVAZA_IDENTITY_TOKEN_EXPIRATION_DAYS"], out var days))
                options.TokenExpirationDays = days;
            if (int.TryParse(config["GALVAZA_IDENTITY_MAX_FAILED_ATTEMPTS"], out var attempts))
                options.MaxFailedLoginAttempts = attempts;
            if (int.TryParse(config["GALVAZA_IDENTITY_LOCKOUT_MINUTES"], out var minutes))
                options.LockoutDurationMinutes = minutes;
        });
    }

    /// <summary>
    /// Registers Galvaza's authentication controller, allowing clients to make REST calls
    /// for login and user registration.
    /// </summary>
    public static IServiceCollection AddIdentityController(this IServiceCollection services)
    {
        services.AddControllers().AddApplicationPart(typeof(IdentityController).Assembly);
        return services;
    }
}
