using System.Text.Json;
using TELTATRO.Blicks.Publish;

public class Program
{
    /// <summary>
    /// Local publish client. Packs + publishes one Blick to BlickServer.
    ///
    ///  • default / --channel scratch      → a local scratch build, no branch required.
    ///  • --channel candidate / release    → a bare version, built + provenance-stamped. --source snapshot
    ///                                       (default) snapshots the working tree and pushes a hidden source
    ///                                       ref; --source commit stamps HEAD's branch commit (clean tree only).
    ///
    /// Output (a local caller or pipeline binds the result robustly + machine-readably)
    /// is a single final stdout line `BLICK_PUBLISH_RESULT=<json>`, built from the SDK's typed
    /// <see cref="TELTATRO.Blicks.Contracts.Registry.Protocol.PublishResult"/>. Human progress goes to stderr;
    /// a failure exits non-zero with a single `BLICK_PUBLISH_ERROR=<json>` line on stderr.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Usage prints only for no arguments or a lone --help/-h, and exits 0. A --help mixed with
        // other arguments goes to the parser instead.
        if (args is null || args.Length is 0 || args is [ "--help" or "-h" ])
        {
            Console.WriteLine(
                """
                blick-publish — publish a Blick to BlickServer.

                  blick-publish --project <path.csproj> --channel <scratch|candidate|release> [options]
                  blick-publish hash --project <path.csproj> [--source snapshot|commit]

                Required:
                  --project <path>     the Blick .csproj to pack
                  --registry <url>     BlickServer base URL       (or env BLICK_REGISTRY)
                  --key <key>          X-Blick-Key                (or env BLICK_KEY)

                Options:
                  --channel <c>        'scratch' (default) | 'candidate' (bare RC) | 'release' (bare, published as Release)
                  --source <s>         'snapshot' (default, direct publish: off-history commit + hidden ref) |
                                       'commit' (pipeline: stamp the real branch HEAD, no snapshot, no ref push)
                  --builder <id>       required for scratch (e.g. 'cc', 'tm')
                  --group <group>      override the csproj <BlickGroup>
                  --repo <url>         source repo for the stamp (default: git remote origin)
                  --force              publish despite a vanity (duplicate source) match
                  --no-test            skip the test gate on a release publish

                The 'hash' verb prints ONLY the source-content hash (no registry, no key) so a pipeline calls the CLI
                instead of reimplementing the algorithm — the SAME hash the release flow computes.

                A release publish mints a bare version, builds+tests, packs with the minted version, and publishes with
                the provenance stamp. With --source snapshot it first snapshots the tree and pushes a hidden source ref;
                with --source commit it stamps HEAD's branch commit directly. A scratch publish skips all of that (may
                run from a dirty tree) and is never promotable. The final line is BLICK_PUBLISH_RESULT=<json>.
                """);
            return 0;
        }

        // Any exception from parsing, git, dotnet or the registry ends here. The result is exit
        // code 1 with no result line on stdout.
        try
        {
            // The hash-only surface: a pipeline calls the CLI rather than reimplementing the algorithm,
            // so a release always computes THE hash the CLI computes.
            if (args is [ "hash", .. var hashArgs ])
            {
                // The hash is printed bare, with no prefix, so the whole of stdout is the value.
                // "hash" counts as the verb only as the first argument.
                Console.WriteLine(Publisher.ComputeHash(HashArgs.Parse(hashArgs)));
                return 0;
            }

            // Every non-hash invocation is parsed as a publish, including an explicit scratch
            // channel.
            var result = await Publisher.Run(PublishArgs.Parse(args));

            // Single final machine-readable line (provenance). The typed result is the clean
            // contract; progress logging above never contains '_RESULT=', and Console line ordering is
            // deterministic, so a caller taking the LAST line is unambiguous.
            Console.WriteLine("BLICK_PUBLISH_RESULT=" + JsonSerializer.Serialize(result));
            return 0;
        }
        catch (Exception e)
        {
            // JSON escaping keeps a multi-line message on one line. A ProcException carries git or
            // dotnet stderr with embedded newlines.
            await Console.Error.WriteLineAsync("BLICK_PUBLISH_ERROR=" + JsonSerializer.Serialize(new { message = e.Message }));
            return 1;
        }
    }
}
