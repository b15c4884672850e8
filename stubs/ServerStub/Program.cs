// Local stand-in for the two servers the program talks to and that can't be had here: the share
// service (GET /api/fieldboss-share/{code}) and the update service (GET /api/app/check and the
// zip it points to). Everything it serves comes from files in the --data folder:
//   <data>/share/<code>.json                  share data, returned as it is
//   <data>/updates/<channel>/<version>.zip    releases; the highest System.Version is the latest
// Start: dotnet run --project stubs/ServerStub -- --urls http://127.0.0.1:5080 --data <folder>
// [--mandatory true]
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataDir = Path.GetFullPath(app.Configuration["data"] ?? "data");
var mandatory = app.Configuration.GetValue("mandatory", false);

// Kestrel puts a Date header on every reply; the overlay takes its clock offset from it.
app.MapGet("/api/fieldboss-share/{code}", (string code) =>
{
    var path = Path.Combine(dataDir, "share", code + ".json");

    return File.Exists(path)
        ? Results.Text(File.ReadAllText(path), "application/json")
        : Results.NotFound();
});

app.MapGet("/api/app/check", (HttpRequest request, string? current, string channel) =>
{
    var channelDir = Path.Combine(dataDir, "updates", channel);

    var latest = (Directory.Exists(channelDir) ? Directory.GetFiles(channelDir, "*.zip") : [])
        .Select(file => (file, version: Version.TryParse(Path.GetFileNameWithoutExtension(file), out var v) ? v : null))
        .Where(release => release.version != null)
        .OrderBy(release => release.version)
        .LastOrDefault();

    if (latest.version == null)
        return Results.Json(new { updateRequired = false, mandatory = false });

    return Results.Json(new
    {
        updateRequired = latest.version > (Version.TryParse(current, out var v) ? v : null),
        mandatory,
        latestVersion = latest.version.ToString(),
        downloadUrl = $"{request.Scheme}://{request.Host}/updates/{Uri.EscapeDataString(channel)}/{Path.GetFileName(latest.file)}",
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(latest.file))).ToLowerInvariant()
    });
});

app.MapGet("/updates/{channel}/{file}", (string channel, string file) =>
{
    var path = Path.Combine(dataDir, "updates", channel, file);

    return file.EndsWith(".zip") && File.Exists(path)
        ? Results.File(path, "application/zip")
        : Results.NotFound();
});

app.Run();
