// STAND-IN for BlickServer, which can't be had here: a small working replacement serving exactly what
// RegistryAPI calls, its state in memory while it runs. Start it on loopback with its key:
//   dotnet run --project stubs/BlickServer -- --urls http://127.0.0.1:5080 --BLICK_KEY <key>
// (or env BLICK_KEY). Release mints 1.0.0, 1.0.1, …; scratch mints <latest bare>-scratch.<builder>.<n>.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Protocol;

var app = WebApplication.CreateBuilder(args).Build();
string key = app.Configuration["BLICK_KEY"] is { Length: > 0 } configured
    ? configured : throw new InvalidOperationException("Set the key: --BLICK_KEY <key> or env BLICK_KEY.");
var blicks = new Dictionary<string, Blick>();
Blick Get(string blickID) => blicks.TryGetValue(blickID, out var blick) ? blick : blicks[blickID] = new Blick();
IResult Refuse(string message) => Results.Text(message, statusCode: StatusCodes.Status409Conflict);

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-Blick-Key"] == key) { await next(); return; }
    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    await context.Response.WriteAsync("Wrong or missing X-Blick-Key.");
});

app.MapPost("/blicks/{blickID}/versions/next", (string blickID, VersionChannel channel, string? builder) =>
{
    lock (blicks)
    {
        var blick = Get(blickID);
        string version;
        if (channel == VersionChannel.Release) version = blick.LatestBare = $"1.0.{blick.ReleaseCount++}";
        else if (string.IsNullOrWhiteSpace(builder)) return Refuse("A scratch version needs a builder id.");
        else
        {
            string prefix = $"{blick.LatestBare}-scratch.{builder}";
            version = $"{prefix}.{blick.ScratchCounts[prefix] = blick.ScratchCounts.GetValueOrDefault(prefix) + 1}";
        }
        blick.Minted.Add(version);
        return Results.Ok(version);
    }
});

app.MapGet("/blicks/{blickID}/versions", (string blickID, string sourceHash) =>
{
    lock (blicks)
        return Get(blickID).Published.Values.Where(entry => entry.Stamp?.SourceHash == sourceHash)
            .Select(entry => new BlickVersion(entry.Version, new VersionLifecycle(entry.Status))).ToList();
});

app.MapPost("/packages", (PublishRequest request) =>
{
    using var zip = new ZipArchive(new MemoryStream(request.Package));
    var nuspecEntry = zip.Entries.FirstOrDefault(entry => entry.FullName.EndsWith(".nuspec") && !entry.FullName.Contains('/'));
    if (nuspecEntry is null) return Refuse("The package holds no .nuspec.");
    XDocument nuspec;
    using (var stream = nuspecEntry.Open()) nuspec = XDocument.Load(stream);
    string Metadata(string name) => nuspec.Descendants().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim() ?? "";
    string blickID = Metadata("id"), version = Metadata("version");
    var stamp = request.Stamp;
    lock (blicks)
    {
        var blick = Get(blickID);
        if (!blick.Minted.Contains(version)) return Refuse($"{blickID} {version} was never minted.");
        if (blick.Published.ContainsKey(version)) return Refuse($"{blickID} {version} is already published.");
        if (stamp is null && !version.Contains('-')) return Refuse($"The bare version {version} needs a provenance stamp.");
        if (stamp is not null && (string.IsNullOrWhiteSpace(stamp.Repo) || string.IsNullOrWhiteSpace(stamp.Ref)))
            return Refuse("The provenance stamp needs a Repo and a Ref.");
        if (stamp is not null && !request.Force && blick.Published.Values.Any(entry => entry.Stamp?.SourceHash == stamp.SourceHash))
            return Refuse($"Source hash {stamp.SourceHash} is already published for {blickID}.");

        var status = stamp is null ? VersionStatus.Scratch : request.AsRelease ? VersionStatus.Release : VersionStatus.Candidate;
        var superseded = new List<string>();
        if (status == VersionStatus.Release)
            foreach (var earlier in blick.Published.Values.Where(entry => entry.Status == VersionStatus.Release))
            {
                earlier.Status = VersionStatus.Superseded;
                superseded.Add(earlier.Version);
            }
        blick.Published[version] = new Published(version, stamp) { Status = status };
        return Results.Ok(new PublishResult(blickID, request.Group, version, status,
            Convert.ToHexStringLower(SHA512.HashData(request.Package)), stamp?.SourceHash, superseded));
    }
});

app.Run();

record PublishRequest(byte[] Package, BlickProvenance? Stamp, bool Force, bool AsRelease, string? Group);

sealed class Blick
{
    public int ReleaseCount;
    public string LatestBare = "0.0.0";
    public readonly Dictionary<string, int> ScratchCounts = [];
    public readonly HashSet<string> Minted = [];
    public readonly Dictionary<string, Published> Published = [];
}

sealed record Published(string Version, BlickProvenance? Stamp)
{
    public VersionStatus Status { get; set; }
}
