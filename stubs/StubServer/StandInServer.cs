// A stand-in for the four servers that the launcher talks to and that can't be reached from here:
// the game's file server, the patch server, the launcher's update folder and the account server.
// It serves a folder as static files and registers account names in memory; nothing else.
using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;

namespace StubServer;

/// <summary>The stand-in's setup, shared by its own start and by the tests that start it in-process.</summary>
public static class StandInServer
{
    /// <summary>The address the stand-in listens on when no --urls is given, the one launcher.json names.</summary>
    public const string DefaultUrl = "http://127.0.0.1:8080";

    /// <summary>Builds the app that serves <paramref name="folder"/>; <paramref name="args"/> may set --urls.</summary>
    public static WebApplication Build(string folder, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        var app = builder.Build();

        // The game's files (.tre, .iff, .cfg, .exe) have no registered content type, so every type is served.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });

        // Names are compared with case ignored, as the account server's logins are.
        var accounts = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        app.MapPost("/register.php", (Registration? body) =>
        {
            if (string.IsNullOrEmpty(body?.Username) || string.IsNullOrEmpty(body.Password))
            {
                return Results.Json(new Reply(false, "A username and a password are both needed."), statusCode: 400);
            }
            if (!accounts.TryAdd(body.Username, true))
            {
                return Results.Json(new Reply(false, $"The name {body.Username} is already taken."), statusCode: 409);
            }
            return Results.Json(new Reply(true, $"Account {body.Username} created. You can log in now."));
        });
        return app;
    }

    private sealed record Registration(string? Username, string? Password);

    private sealed record Reply(bool Ok, string Message);
}
