namespace TELTATRO.Blicks.Publish;

/// <summary>
/// `blick-publish hash` — compute and print ONLY the source-content hash, so a pipeline calls the CLI
/// rather than reimplementing the algorithm (`git ls-tree` pathspecs + normalisation + sha256 close
/// enough-but-not-identical, and then never match). The hash verb and the release flow both call
/// <see cref="GitSnapshot.SourceHash"/>, so a release always computes THE hash the CLI computes — by construction.
/// </summary>
public sealed class HashArgs
{
    public string ProjectPath { get; private set; } = "";
    public SourceMode SourceMode { get; private set; }

    /// <summary>
    /// Only --project and --source are accepted, since hashing needs no registry or key. A repeated
    /// flag keeps its last value.
    /// </summary>
    public static HashArgs Parse(string[] args)
    {
        var parsed = new HashArgs();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--project": parsed.ProjectPath = CliParse.Next(args, ref i); break;
                case "--source": parsed.SourceMode = CliParse.ParseSourceMode(CliParse.Next(args, ref i)); break;
                default: throw new PublishFailure($"Unknown argument '{args[i]}'. See --help.");
            }
        }
        // The check runs after the loop, so flag order doesn't matter.
        if (string.IsNullOrWhiteSpace(parsed.ProjectPath)) throw new PublishFailure("--project <path-to-.csproj> is required.");
        return parsed;
    }
}
