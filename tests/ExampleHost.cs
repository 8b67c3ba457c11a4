/*
 * Runs the example Program in memory through WebApplicationFactory, on its own temporary SQLite
 * file and a random pepper, plus any extra settings the caller passes. It exposes one shared
 * HttpClient and a helper for scoped service access. On dispose it deletes the database files.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Galvaza.Shared.Passwords.Tests;

/// <summary>
/// The example host on its own SQLite file and pepper, with extra GALVAZA_IDENTITY_* settings.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"galvaza-{Guid.NewGuid():N}.db");
    private readonly (string Key, string Value)[] _settings;

    public ExampleHost(params (string Key, string Value)[] settings)
    {
        // This must be set before CreateClient, which builds the host and so calls
        // ConfigureWebHost, which reads it.
        _settings = settings;
        Client = CreateClient();
    }

    public HttpClient Client { get; }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Identity", $"Data Source={_databasePath}");
        builder.UseSetting("GALVAZA_IDENTITY_PEPPER", Guid.NewGuid().ToString());
        foreach (var (key, value) in _settings)
        {
            // Caller settings are applied after the pepper, so they can override any key set
            // above.
            builder.UseSetting(key, value);
        }
    }

    public Task<HttpResponseMessage> PostAsync(string path, object body) => Client.PostAsJsonAsync(path, body);

    /// <summary>
    /// Runs an action on the library's services and database, in a scope of the host.
    /// </summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // Scoped services such as IdentityContext need their own scope, which is disposed only
        // after the action has completed.
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the file open; clearing the pools first lets the file
        // be deleted.
        SqliteConnection.ClearAllPools();
        // Matching on the file name as a prefix also removes side files whose names start with the
        // database file name.
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_databasePath) + "*"))
        {
            File.Delete(file);
        }
    }
}
