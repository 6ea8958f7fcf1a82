using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace BlickPublish.Tests;

/// <summary>The BlickServer stand-in, started once on a free loopback port for the publish tests.</summary>
public sealed class StandIn : IDisposable
{
    public const string Key = "test-key";
    public readonly string URL;
    private readonly Process _server;

    public StandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        URL = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Cli.ServerDll}\" --urls {URL} --BLICK_KEY {Key}") { RedirectStandardOutput = true })!;
        using var started = new ManualResetEventSlim();
        // The handler is attached before output reading starts. The wait ends on the hosting log
        // line that reports the app has started.
        _server.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Application started") == true) started.Set(); };
        _server.BeginOutputReadLine();
        Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "The BlickServer stand-in did not start.");
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>Each publish job, run as `blick-publish` against the running stand-in on a temporary repo.</summary>
public class PublishTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// Registry and key come through the environment, so a --key in the arguments still overrides
    /// the key, which the wrong-key test relies on.
    /// </summary>
    private (int Exit, string Out, string Err) Publish(SampleRepo repo, string arguments) =>
        Cli.BlickPublish($"--project {repo.BlickID}.csproj {arguments}", repo.Directory,
            new() { ["BLICK_REGISTRY"] = standIn.URL, ["BLICK_KEY"] = StandIn.Key });

    /// <summary>The last stdout line is the result.</summary>
    private static JsonElement Result((int Exit, string Out, string Err) run)
    {
        Assert.True(run.Exit == 0, run.Err);
        // Earlier output comes before the result, so only the last line of the trimmed stdout is
        // parsed.
        string line = run.Out.Trim().Split('\n')[^1];
        Assert.StartsWith("BLICK_PUBLISH_RESULT=", line);
        return JsonDocument.Parse(line["BLICK_PUBLISH_RESULT=".Length..]).RootElement;
    }

    [Fact]
    public void Scratch_names_the_builder_and_takes_the_group_override()
    {
        var repo = new SampleRepo();
        // Without --channel this is a scratch publish, and with no --builder it fails before any
        // version is minted.
        Cli.AssertFails(Publish(repo, "--channel scratch"), "--builder");

        var result = Result(Publish(repo, "--builder cc --group override"));
        Assert.Equal("Scratch", result.GetProperty("status").GetString());
        // No release exists yet, so the bare part is 0.0.0. This is the builder's first scratch,
        // hence the ending .1.
        Assert.Equal("0.0.0-scratch.cc.1", result.GetProperty("version").GetString());
        Assert.Equal("override", result.GetProperty("group").GetString());
        Assert.Equal(JsonValueKind.Null, result.GetProperty("gitRef").ValueKind);
    }

    [Fact]
    public void Candidate_from_a_snapshot_pushes_its_source_ref_and_a_failed_build_or_test_removes_it()
    {
        var repo = new SampleRepo();
        repo.Write("Hello.cs", "namespace Sample; public static class Hello { public static string Say() => \"uncommitted\"; }\n");
        var result = Result(Publish(repo, "--channel candidate"));
        Assert.Equal("Candidate", result.GetProperty("status").GetString());
        Assert.Equal("demo", result.GetProperty("group").GetString());
        // The snapshot of the uncommitted tree is pushed to origin under
        // refs/blick-sources/<id>/<version>. gitRef names that ref followed by @.
        string sourceRef = $"refs/blick-sources/{repo.BlickID}/{result.GetProperty("version").GetString()}";
        Assert.StartsWith(sourceRef + "@", result.GetProperty("gitRef").GetString());
        Assert.NotEmpty(repo.Git($"ls-remote origin {sourceRef}"));

        repo.Write("Hello.cs", "this does not compile");
        Cli.AssertFails(Publish(repo, "--channel candidate"), "build");
        // A failing test is a red gate too.
        repo.Write($"{repo.BlickID}.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework><BlickGroup>demo</BlickGroup><IsPackable>true</IsPackable></PropertyGroup><ItemGroup><PackageReference Include=\"Microsoft.NET.Test.Sdk\" Version=\"18.0.1\" /><PackageReference Include=\"xunit\" Version=\"2.9.3\" /><PackageReference Include=\"xunit.runner.visualstudio\" Version=\"3.1.5\" /></ItemGroup></Project>");
        repo.Write("Hello.cs", "public class HelloTests { [Xunit.Fact] public void Says_hi() => Xunit.Assert.Equal(\"hi\", \"bye\"); }\n");
        Cli.AssertFails(Publish(repo, "--channel candidate"), "Failed HelloTests.Says_hi");
        // Only the first candidate's source ref remains on origin, so neither failed attempt left
        // one there.
        Assert.Equal(sourceRef, Assert.Single(repo.Git("ls-remote origin refs/blick-sources/*").Split('\n')).Split('\t')[1]);
    }

    [Fact]
    public void Release_from_a_commit_stamps_the_branch_head_and_needs_a_clean_tree()
    {
        var repo = new SampleRepo();
        repo.Write("Hello.cs", "// dirty\n");
        Cli.AssertFails(Publish(repo, "--channel release --source commit"), "clean checkout");

        repo.Commit();
        var result = Result(Publish(repo, "--channel release --source commit"));
        Assert.Equal("Release", result.GetProperty("status").GetString());
        Assert.Equal("1.0.0", result.GetProperty("version").GetString()); // the dirty try minted nothing
        // With --source commit the stamp names the branch and HEAD. Its source hash matches what
        // the hash verb gives in commit mode.
        Assert.Equal($"refs/heads/main@{repo.Git("rev-parse HEAD")}", result.GetProperty("gitRef").GetString());
        Assert.Equal(Cli.BlickPublish($"hash --project {repo.BlickID}.csproj --source commit", repo.Directory).Out.Trim(),
            result.GetProperty("sourceHash").GetString());
    }

    [Fact]
    public void Vanity_guard_refuses_the_same_source_until_forced_and_the_new_release_supersedes()
    {
        var repo = new SampleRepo();
        Assert.Equal("1.0.0", Result(Publish(repo, "--channel release --no-test")).GetProperty("version").GetString());

        // Publishing the same unchanged source again is refused, and the message names the
        // existing version and its status.
        Cli.AssertFails(Publish(repo, "--channel release --no-test"), "Vanity guard: this exact source already exists as 1.0.0 (Release)");
        var forced = Result(Publish(repo, "--channel release --no-test --force"));
        Assert.Equal("1.0.1", forced.GetProperty("version").GetString());
        // The forced publish mints the next bare version and reports the earlier release as
        // superseded.
        Assert.Equal("1.0.0", Assert.Single(forced.GetProperty("superseded").EnumerateArray()).GetString());
    }

    [Fact]
    public void A_wrong_key_is_refused() =>
        Cli.AssertFails(Publish(new SampleRepo(), "--builder cc --key wrong"), "401");
}
