/*
 * Flag-value helpers: Next moves the caller's loop index onto a flag's value, and ParseSourceMode
 * maps that value to a SourceMode.
 */
namespace TELTATRO.Blicks.Publish;

/// <summary>Small shared helpers for the publish CLI's argument parsing.</summary>
internal static class CliParse
{
    public static SourceMode ParseSourceMode(string value) => value.ToLowerInvariant() switch
    {
        "snapshot" => SourceMode.Snapshot,
        "commit" => SourceMode.Commit,
        _ => throw new PublishFailure("--source must be 'snapshot' or 'commit'."),
    };

    public static string Next(string[] args, ref int index)
    {
        // A flag passed last, with no value after it, fails here.
        if (index + 1 >= args.Length) throw new PublishFailure($"'{args[index]}' expects a value.");
        return args[++index];
    }
}
