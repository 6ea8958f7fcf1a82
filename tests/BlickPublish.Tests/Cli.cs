using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace BlickPublish.Tests;

/// <summary>Runs the built blick-publish, git and the stand-in as processes, as a user does.</summary>
static class Cli
{
    // The test output's tail (bin/<Configuration>/net10.0) is where the referenced projects are built too.
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string Tail = Path.GetRelativePath(Path.Combine(Root, "tests/BlickPublish.Tests"), AppContext.BaseDirectory);
    public static readonly string ServerDll = Path.Combine(Root, "stubs/BlickServer", Tail, "BlickServer.dll");
    static readonly string ProgramDll = Path.Combine(Root, "src", Tail, "blick-publish.dll");

    public static (int Exit, string Out, string Err) Run(string file, string arguments, string directory, Dictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory };
        // git commit-tree needs an author; no global git config is relied on. No registry or key leaks in.
        foreach (var (name, value) in new Dictionary<string, string>
                 {
                     ["GIT_AUTHOR_NAME"] = "Test", ["GIT_AUTHOR_EMAIL"] = "test@example.invalid",
                     ["GIT_COMMITTER_NAME"] = "Test", ["GIT_COMMITTER_EMAIL"] = "test@example.invalid",
                     ["BLICK_REGISTRY"] = "", ["BLICK_KEY"] = "",
                 }.Concat(environment ?? []))
            info.Environment[name] = value;
        using var process = Process.Start(info)!;
        var stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr.Result);
    }

    public static (int Exit, string Out, string Err) BlickPublish(string arguments, string directory, Dictionary<string, string>? environment = null) =>
        Run("dotnet", $"\"{ProgramDll}\" {arguments}", directory, environment);

    /// <summary>A failure: exit 1, one BLICK_PUBLISH_ERROR line whose message contains the text, no result line.</summary>
    public static void AssertFails((int Exit, string Out, string Err) run, string text)
    {
        Assert.Equal(1, run.Exit);
        Assert.DoesNotContain("BLICK_PUBLISH_RESULT=", run.Out);
        string line = Assert.Single(run.Err.Split('\n'), line => line.StartsWith("BLICK_PUBLISH_ERROR="));
        Assert.Contains(text, JsonDocument.Parse(line["BLICK_PUBLISH_ERROR=".Length..]).RootElement.GetProperty("message").GetString());
    }
}

/// <summary>A temporary git repo holding a tiny Blick with a &lt;BlickGroup&gt;, and a bare repo as its origin.</summary>
sealed class SampleRepo
{
    public readonly string Directory = System.IO.Directory.CreateTempSubdirectory("blick-sample-").FullName;
    // A Blick id of its own, so tests sharing one stand-in don't meet.
    public readonly string BlickID = "Sample" + Guid.NewGuid().ToString("N")[..8];
    public string Project => Path.Combine(Directory, BlickID + ".csproj");

    public SampleRepo()
    {
        File.WriteAllText(Project, "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework><BlickGroup>demo</BlickGroup></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(Directory, ".gitignore"), "bin/\nobj/\n");
        Write("Hello.cs", "namespace Sample; public static class Hello { public static string Say() => \"hi\"; }\n");
        Git("init -q -b main");
        Commit();
        Git($"init -q --bare \"{Directory}.origin\"");
        Git($"remote add origin \"{Directory}.origin\"");
        Git("push -q origin main");
    }

    public void Write(string path, string text) => File.WriteAllText(Path.Combine(Directory, path), text);

    public void Commit()
    {
        Git("add -A");
        Git("commit -q -m change");
    }

    public string Git(string arguments)
    {
        var run = Cli.Run("git", arguments, Directory);
        Assert.True(run.Exit == 0, run.Err);
        return run.Out.Trim();
    }
}
