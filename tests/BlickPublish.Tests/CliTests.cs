/*
 * Runs the built blick-publish in temporary directories to check usage output, the hash verb's
 * inputs and source modes, and argument errors. None of these contact a registry. Each hash test
 * works on its own fresh SampleRepo, so the tests share no state.
 */
using Xunit;

namespace BlickPublish.Tests;

/// <summary>The surface that needs no registry: usage, the hash verb, and the publish arguments' error paths.</summary>
public class CliTests
{
    [Fact]
    public void Usage_prints_for_no_arguments_and_a_lone_help_only()
    {
        foreach (string arguments in new[] { "", "--help", "-h" })
        {
            var run = Cli.BlickPublish(arguments, Path.GetTempPath());
            Assert.Equal(0, run.Exit);
            Assert.Contains("blick-publish hash --project <path.csproj>", run.Out);
        }
        // Help is recognized only on its own. With other flags, "--help" reaches the publish
        // parser and is refused as an unknown argument.
        Cli.AssertFails(Cli.BlickPublish("--help --project x.csproj", Path.GetTempPath()), "Unknown argument '--help'");
    }

    [Fact]
    public void Hash_of_a_snapshot_takes_uncommitted_work_and_the_hash_of_commit_does_not()
    {
        var repo = new SampleRepo();
        string Hash(string source) => Cli.BlickPublish($"hash --project {repo.BlickID}.csproj {source}", repo.Directory).Out.Trim();
        // With no --source flag the mode is snapshot, and on a clean tree it gives the same hash
        // as commit mode.
        string clean = Hash("");
        Assert.Matches("^[0-9a-f]{64}$", clean);
        Assert.Equal(clean, Hash("--source commit"));

        // After an uncommitted edit only the snapshot hash changes. "COMMIT" in capitals still
        // selects commit mode.
        repo.Write("Hello.cs", "// edited\n");
        Assert.NotEqual(clean, Hash("--source snapshot"));
        Assert.Equal(clean, Hash("--source COMMIT"));
    }

    [Fact]
    public void Hash_covers_referenced_projects_and_build_files_and_nothing_else()
    {
        var repo = new SampleRepo();
        System.IO.Directory.CreateDirectory(Path.Combine(repo.Directory, "app"));
        System.IO.Directory.CreateDirectory(Path.Combine(repo.Directory, "lib"));
        System.IO.Directory.CreateDirectory(Path.Combine(repo.Directory, "docs"));
        // An MSBuild Include with backslashes, as Windows writes it.
        repo.Write("app/App.csproj", "<Project><ItemGroup><ProjectReference Include=\"..\\lib\\Lib.csproj\" /></ItemGroup></Project>");
        repo.Write("lib/Lib.csproj", "<Project />");
        string Hash() => Cli.BlickPublish("hash --project app/App.csproj", repo.Directory).Out.Trim();
        string before = Hash();

        // A file outside both projects leaves the hash unchanged. A file in the referenced lib
        // folder changes it, which shows the backslash Include was resolved. A global.json at the
        // repo root counts as a build file.
        repo.Write("docs/notes.txt", "not an input");
        Assert.Equal(before, Hash());
        repo.Write("lib/Code.cs", "// a referenced project's source");
        string withLib = Hash();
        Assert.NotEqual(before, withLib);
        repo.Write("global.json", "{}");
        Assert.NotEqual(withLib, Hash());
    }

    /// <summary>
    /// The third row gives no --channel, so the default scratch channel demands a builder.
    /// </summary>
    [Theory]
    [InlineData("--builder cc", "--project <path-to-.csproj> is required.")]
    [InlineData("--project x.csproj --builder cc", "--registry <url> (or env BLICK_REGISTRY) is required.")]
    [InlineData("--project x.csproj --registry http://127.0.0.1:1 --key k", "--builder <id> is required")]
    [InlineData("--project", "'--project' expects a value.")]
    [InlineData("--project x.csproj --channel nightly", "--channel must be")]
    [InlineData("hash --project x.csproj --source head", "--source must be")]
    public void Bad_arguments_fail_before_any_work(string arguments, string message) =>
        Cli.AssertFails(Cli.BlickPublish(arguments, Path.GetTempPath()), message);
}
