// Stand-in for the game's update server, to try the launcher with: not the real server.
// Usage: dotnet run --project stubs/UpdateServer -- [version] [game folder]
// Zips the game folder at start and serves its manifest and zip on http://localhost:8090.
using System.IO.Compression;
using System.Security.Cryptography;

string version = args.Length > 0 ? args[0] : "1.0.0";
// dotnet run starts a web project in its own folder, so the default is stubs/game.
string gameDir = args.Length > 1 ? args[1] : "../game";

using var zip = new MemoryStream();
ZipFile.CreateFromDirectory(gameDir, zip);
byte[] zipBytes = zip.ToArray();
string sha256 = Convert.ToHexString(SHA256.HashData(zipBytes)).ToLowerInvariant();
string executable = Path.GetFileName(Directory.GetFiles(gameDir)[0]);

var app = WebApplication.CreateBuilder().Build();

app.MapGet("/manifest.json", (HttpRequest request) => new
{
    version,
    url = $"{request.Scheme}://{request.Host}/game.zip",
    sha256,
    executable,
});
app.MapGet("/game.zip", () => Results.File(zipBytes, "application/zip"));

app.Run("http://localhost:8090");
