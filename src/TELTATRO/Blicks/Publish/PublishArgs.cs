/*
 * Turns the publish command line into a PublishArgs whose properties only Parse can set. Each
 * flag's value is read through CliParse.Next, which takes the loop index by ref so it can step
 * past that value. The registry and key start from environment variables, and a flag overwrites
 * them. Required values are checked only once every argument has been read.
 */
using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Publish;

/// <summary>
/// The publish surface's arguments, parsed on <see cref="HashArgs"/>' model. Candidate and release both mint a bare
/// version on <see cref="VersionChannel.Release"/>; <see cref="AsRelease"/> tells them apart.
/// </summary>
public sealed class PublishArgs
{
    public string ProjectPath { get; private set; } = "";
    /// <summary>
    /// Read when the instance is built, before any flag. An unset variable leaves an empty string,
    /// which Parse then refuses unless --registry is given.
    /// </summary>
    public string RegistryURL { get; private set; } = Environment.GetEnvironmentVariable("BLICK_REGISTRY") ?? "";
    public string APIKey { get; private set; } = Environment.GetEnvironmentVariable("BLICK_KEY") ?? "";
    /// <summary>
    /// With no --channel this stays Scratch, the enum's first member, so a publish without
    /// --channel is a scratch publish and needs --builder.
    /// </summary>
    public VersionChannel Channel { get; private set; }
    public bool AsRelease { get; private set; }
    public SourceMode SourceMode { get; private set; }
    public string? Builder { get; private set; }
    public string? Group { get; private set; }
    public string? Repo { get; private set; }
    public bool Force { get; private set; }
    /// <summary>
    /// Only --no-test turns this off, and no flag turns it back on.
    /// </summary>
    public bool RunTests { get; private set; } = true;

    /// <summary>
    /// --registry and --key fall back to env BLICK_REGISTRY and BLICK_KEY. A repeated flag keeps its last value.
    /// </summary>
    public static PublishArgs Parse(string[] args)
    {
        var parsed = new PublishArgs();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--project": parsed.ProjectPath = CliParse.Next(args, ref i); break;
                case "--registry": parsed.RegistryURL = CliParse.Next(args, ref i); break;
                case "--key": parsed.APIKey = CliParse.Next(args, ref i); break;
                // The value is lowercased first, so "Release" is accepted. Candidate and release
                // both map to the Release channel and differ only in AsRelease: "candidate" gives
                // (Release, false).
                case "--channel":
                    (parsed.Channel, parsed.AsRelease) = CliParse.Next(args, ref i).ToLowerInvariant() switch
                    {
                        "scratch" => (VersionChannel.Scratch, false),
                        "candidate" => (VersionChannel.Release, false),
                        "release" => (VersionChannel.Release, true),
                        _ => throw new PublishFailure("--channel must be 'scratch', 'candidate' or 'release'."),
                    };
                    break;
                case "--source": parsed.SourceMode = CliParse.ParseSourceMode(CliParse.Next(args, ref i)); break;
                case "--builder": parsed.Builder = CliParse.Next(args, ref i); break;
                case "--group": parsed.Group = CliParse.Next(args, ref i); break;
                case "--repo": parsed.Repo = CliParse.Next(args, ref i); break;
                case "--force": parsed.Force = true; break;
                case "--no-test": parsed.RunTests = false; break;
                // Any token not matched above ends parsing here. That includes "--help" when it
                // comes with other flags.
                default: throw new PublishFailure($"Unknown argument '{args[i]}'. See --help.");
            }
        }
        // The checks run after the loop, so flag order doesn't matter.
        if (string.IsNullOrWhiteSpace(parsed.ProjectPath)) throw new PublishFailure("--project <path-to-.csproj> is required.");
        if (string.IsNullOrWhiteSpace(parsed.RegistryURL)) throw new PublishFailure("--registry <url> (or env BLICK_REGISTRY) is required.");
        if (string.IsNullOrWhiteSpace(parsed.APIKey)) throw new PublishFailure("--key <key> (or env BLICK_KEY) is required.");
        // Scratch is also the default, so leaving out both --channel and --builder fails here.
        if (parsed.Channel == VersionChannel.Scratch && string.IsNullOrWhiteSpace(parsed.Builder))
            throw new PublishFailure("--builder <id> is required for a scratch publish.");
        return parsed;
    }
}
