/*
 * Registers the EF Core identity context on SQLite and the library's services and controller. It
 * then points JWT bearer validation at the same signing provider that issues session tokens, and
 * creates the schema before serving requests.
 */
using Galvaza.Shared.Passwords;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;

// The shortest host of Galvaza.Shared.Passwords: SQLite storage, the library's services and
// controller, and JWT bearer authentication that validates the library's own session tokens.
var builder = WebApplication.CreateBuilder(args);

// Without an "Identity" connection string this falls back to identity.db in the working directory;
// the test host overrides the setting with a temporary file.
builder.Services.AddDbContext<IdentityContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("Identity") ?? "Data Source=identity.db"));
builder.Services.AddGalvazaIdentity(builder.Configuration);
builder.Services.AddIdentityController();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
// The issuer, audience and key are read from the provider that signs tokens, so a token passes
// validation only if it was issued by this same provider.
builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<ISigningCredentialsProvider>((options, signing) =>
    {
        options.TokenValidationParameters.ValidIssuer = signing.Issuer;
        options.TokenValidationParameters.ValidAudience = signing.Audience;
        options.TokenValidationParameters.IssuerSigningKey = signing.GetCredentialsAsync().Result.Key;
    });

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables when the database does not exist yet; no migrations are
    // applied.
    scope.ServiceProvider.GetRequiredService<IdentityContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.MapControllers();
app.Run();
