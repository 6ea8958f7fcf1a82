using System.Net.Http.Json;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Protocol;

namespace TELTATRO.Blicks.Publish;

/// <summary>
/// The HTTP client of BlickServer: mint a version, list versions by source hash, publish a package. The key
/// travels in X-Blick-Key; a non-success answer throws <see cref="PublishFailure"/> with the server's message.
/// </summary>
public sealed class RegistryAPI : IDisposable
{
    private readonly HttpClient _http;

    public RegistryAPI(string registryURL, string apiKey)
    {
        _http = new HttpClient { BaseAddress = new Uri(registryURL.TrimEnd('/') + "/") };
        _http.DefaultRequestHeaders.Add("X-Blick-Key", apiKey);
    }

    /// <summary>Mints the next version of a Blick on a channel — a write. Scratch needs the builder id.</summary>
    public async Task<string> NextVersion(string blickID, VersionChannel channel, string? builder = null) =>
        await Read<string>(await _http.PostAsync(
            $"blicks/{Uri.EscapeDataString(blickID)}/versions/next?channel={channel}&builder={Uri.EscapeDataString(builder ?? "")}", null));

    /// <summary>The Blick's published versions whose stamp has this source hash.</summary>
    public async Task<IReadOnlyList<BlickVersion>> FindBySourceHash(string blickID, string sourceHash) =>
        await Read<List<BlickVersion>>(await _http.GetAsync(
            $"blicks/{Uri.EscapeDataString(blickID)}/versions?sourceHash={Uri.EscapeDataString(sourceHash)}"));

    /// <summary>Uploads the .nupkg with its stamp (null for scratch) and group; the server reads id and version from the package.</summary>
    public async Task<PublishResult> Publish(string packagePath, BlickProvenance? stamp, bool force, bool asRelease, string group) =>
        await Read<PublishResult>(await _http.PostAsJsonAsync("packages", new
        {
            package = await File.ReadAllBytesAsync(packagePath),
            stamp,
            force,
            asRelease,
            group,
        }));

    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new PublishFailure($"BlickServer refused ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync()}");
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }
    }

    public void Dispose() => _http.Dispose();
}
