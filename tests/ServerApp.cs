/*
 * Starts the server under test through WebApplicationFactory, pointed at a data folder of its own
 * and given the first administrator's username and password as host settings. Optional global
 * settings JSON is written to settings/Global.json in the constructor, before the host exists,
 * because the factory builds the host only on first use of Services or a client. Restart disposes
 * the running host and builds a new one over the same folder, so callers can check what survives a
 * restart. Test parallelization is turned off for the whole assembly.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The app as the start builds it, on a data folder of its own, with the first administrator.
/// </summary>
public sealed class ServerApp : WebApplicationFactory<Program>
{
    public const string AdminUsername = "admin@example.com";
    public const string AdminPassword = "Admin-pass-1";

    public ServerApp(string? globalSettings = null, string? dataDir = null)
    {
        // A new temporary folder is made for each instance unless one is passed in, which is how
        // Restart keeps the same data.
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("server-tests-").FullName;
        if (globalSettings != null)
            WriteFile("settings/Global.json", globalSettings);
    }

    public string DataDir { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// The same data folder in a newly started app.
    /// </summary>
    public ServerApp Restart()
    {
        // The old host is stopped before the new one opens the same folder; the disposed instance
        // must not be used after this call.
        Dispose();
        return new ServerApp(dataDir: DataDir);
    }

    public void WriteFile(string name, string content)
    {
        var path = Path.Combine(DataDir, name);
        // Creates missing parent folders such as "settings" so nested names can be written into a
        // fresh data folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public HttpClient CreateClient(string username, string password)
    {
        var client = CreateClient();
        // Basic authentication: "username:password" as UTF-8 bytes, then Base64, sent on every
        // request from this client.
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return client;
    }

    public HttpClient CreateAdminClient() => CreateClient(AdminUsername, AdminPassword);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Keys such as "Admin:Username" use the colon section separator of .NET configuration.
        builder.UseSetting("DataDir", DataDir);
        builder.UseSetting("Admin:Username", AdminUsername);
        builder.UseSetting("Admin:Password", AdminPassword);
    }
}
