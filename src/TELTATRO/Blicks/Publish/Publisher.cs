using TELTATRO.Blicks.Contracts.Registry.Classification;
using TELTATRO.Blicks.Contracts.Registry.Catalog;
using TELTATRO.Blicks.Contracts.Registry.Protocol;
using System.Xml.Linq;

namespace TELTATRO.Blicks.Publish;

/// <summary>
/// The local publish client: the reference local-publish path and the SDK's first real
/// consumer. A scratch publish packs whatever you have; a `--channel candidate` or `--channel release`
/// publish first mints the version from BlickServer, then packs at THAT version so the bits and the
/// registry record agree by construction.
/// </summary>
internal static class Publisher
{
    /// <summary>Build files picked up from the project directory up to the repo root — the global.json SDK pin,
    /// the NuGet config, and the Directory.* MSBuild files.</summary>
    private static readonly string[] RepoRootBuildFiles = ["global.json", "NuGet.Config", "Directory.Build.props", "Directory.Build.targets", "Directory.Packages.props", "Blick.pack.props"];

    /// <summary>
    /// Release path order: vanity check, mint, build, pack, publish. Scratch skips the check and
    /// the stamp.
    /// </summary>
    public static async Task<object> Run(PublishArgs options)
    {
        var (git, project, inputPaths, projectPath) = OpenProject(options.ProjectPath);
        // Uses the first AssemblyName anywhere in the csproj, else the file name. For example,
        // Foo.csproj gives "Foo".
        string blickID = ElementValue(project, "AssemblyName") ?? Path.GetFileNameWithoutExtension(projectPath);
        // A group must come from --group or the csproj.
        if (options.Group is null && ElementValue(project, "BlickGroup") is null)
            throw new PublishFailure("No --group and no <BlickGroup> in the csproj; the registry needs a group.");
        string group = options.Group ?? ElementValue(project, "BlickGroup")!;

        using var registry = new RegistryAPI(options.RegistryURL, options.APIKey);

        // Every channel other than Release falls through to the scratch path below.
        if (options.Channel == VersionChannel.Release)
        {
            // The source hash IS the vanity key (same-byte build = same hash), so check it BEFORE minting
            // a version — minting is a real write against BlickServer.
            string repo = options.Repo ?? git.RemoteURL();
            if (string.IsNullOrWhiteSpace(repo))
                throw new PublishFailure("No source repo for the provenance stamp: pass --repo or set a git 'origin' remote (the registry rejects a bare Release without it).");
            if (options.SourceMode == SourceMode.Commit)
            {
                // This is checked before hashing or minting, so a dirty tree fails with no
                // registry write.
                if (git.HasUncommittedChanges(inputPaths))
                    throw new PublishFailure("--source commit requires a clean checkout: the hash comes from HEAD but the package is built from the working tree. Commit your changes, or use --source snapshot.");
                string headSha = git.HeadSha();
                string branchRef = git.CurrentBranchRef();
                if (string.IsNullOrWhiteSpace(branchRef))
                    throw new PublishFailure("Could not resolve the branch ref for --source commit (detached HEAD and BUILD_SOURCEBRANCH unset); the registry requires a non-empty source ref for a bare Release.");
                string commitHash = git.SourceHash(commitish: headSha, inputPaths);
                // The version is minted before the build. A failing build after this leaves that
                // version number consumed.
                string commitVersion = await VanityCheckAndMint(registry, blickID, commitHash, options.Force);
                // Build + pack run from the WORKING tree; the clean-tree check above guarantees the
                // working tree IS HEAD's source, so the hash is a true statement about the package.
                if (options.RunTests) BuildAndTest(projectPath);
                string commitPackage = Pack(projectPath, commitVersion);

                var commitStamp = new BlickProvenance(SourceHash: commitHash, Kind: SourceKind.Branch, Ref: branchRef, Commit: headSha, Repo: repo);
                return Describe(await registry.Publish(packagePath: commitPackage, stamp: commitStamp, force: options.Force, asRelease: options.AsRelease, group: group), commitStamp);
            }
            else
            {
                Log($"Snapshotting the working tree for {blickID}…");
                // The snapshot comes first so that the hash covers uncommitted and untracked work.
                string snapshotCommit = git.CreateSnapshotCommit();
                string sourceHash = git.SourceHash(commitish: snapshotCommit, inputPaths);
                string snapshotVersion = await VanityCheckAndMint(registry, blickID, sourceHash, options.Force);
                // For example, blickID "Foo" at version "2.1.0" gives
                // refs/blick-sources/Foo/2.1.0.
                string sourceRef = $"refs/blick-sources/{blickID}/{snapshotVersion}";
                // The ref is pushed before build and pack, so the catch below covers both.
                git.PushSourceRef(snapshotCommit, sourceRef);
                Log($"Pushed source ref {sourceRef}.");
                string snapshotPackage;
                try
                {
                    if (options.RunTests) BuildAndTest(projectPath);
                    snapshotPackage = Pack(projectPath, snapshotVersion);
                }
                catch
                {
                    // A failed build/pack must not leave an orphaned source ref behind — the version
                    // was never registered, so the ref could never be referenced (cleanup failures
                    // are swallowed: the build error is the one that matters).
                    try { git.DeleteSourceRef(sourceRef); Log($"Cleaned up unused source ref {sourceRef} after a failed build/pack."); }
                    catch (ProcException) { Log($"Could not clean up source ref {sourceRef}; delete it manually."); }
                    // A bare throw rethrows the build or pack exception with its original stack.
                    throw;
                }

                var stamp = new BlickProvenance(SourceHash: sourceHash, Kind: SourceKind.Snapshot, Ref: sourceRef, Commit: snapshotCommit, Repo: repo);
                return Describe(await registry.Publish(packagePath: snapshotPackage, stamp: stamp, force: options.Force, asRelease: options.AsRelease, group: group), stamp);
            }
        }

        // Scratch minting passes the builder id. There is no vanity check and no hash.
        var scratchVersion = await registry.NextVersion(blickID, VersionChannel.Scratch, options.Builder);
        Log($"Minted scratch version {scratchVersion}.");
        string scratchPackage = Pack(projectPath, scratchVersion);

        // Scratch: a local, unbranded build. No stamp, no test gate, and NOT promotable.
        return Describe(await registry.Publish(packagePath: scratchPackage, stamp: null, force: options.Force, asRelease: false, group: group), stamp: null);
    }

    /// <summary>
    /// The source-content hash for `blick-publish hash` — of HEAD with --source commit, else of a snapshot of
    /// the working tree. It goes through the same <see cref="GitSnapshot.SourceHash"/> as <see cref="Run"/>,
    /// via <see cref="HashArgs"/> instead of <see cref="PublishArgs"/>.
    /// </summary>
    public static string ComputeHash(HashArgs options)
    {
        var (git, project, inputPaths, _) = OpenProject(options.ProjectPath);
        // Snapshot mode creates a commit object locally but pushes no ref.
        string commitish = options.SourceMode == SourceMode.Commit ? git.HeadSha() : git.CreateSnapshotCommit();
        return git.SourceHash(commitish: commitish, inputPaths);
    }

    /// <summary>Shared open step for <see cref="Run"/> and <see cref="ComputeHash"/>: resolve, read, open the git checkout, list the input paths.</summary>
    private static (GitSnapshot git, XDocument project, IReadOnlyList<string> inputPaths, string projectPath) OpenProject(string rawProjectPath)
    {
        // A relative --project resolves against the current directory.
        string projectPath = Path.GetFullPath(rawProjectPath);
        if (!File.Exists(projectPath)) throw new PublishFailure($"Project not found: {projectPath}");
        string projectDirectory = Path.GetDirectoryName(projectPath)!;
        var project = XDocument.Load(projectPath);
        var git = GitSnapshot.Open(projectDirectory);
        // Input paths are relative to the repo root git reports, not to the project.
        var inputPaths = InputPaths(git, projectPath, projectDirectory, project);
        return (git, project, inputPaths, projectPath);
    }

    /// <summary>Vanity-check the source hash, then mint the version — shared by the commit and snapshot release paths.</summary>
    private static async Task<string> VanityCheckAndMint(RegistryAPI registry, string blickID, string sourceHash, bool force)
    {
        Log($"Source-content hash: {sourceHash}");
        var existing = await registry.FindBySourceHash(blickID, sourceHash);
        // With --force, the publish proceeds even when matches exist. Without it, the error lists
        // each match's version and status.
        if (existing.Count != 0 && !force)
            throw new PublishFailure($"Vanity guard: this exact source already exists as {string.Join(", ", existing.Select(version => $"{version.Version} ({version.Lifecycle?.Status})"))}. Pin it, or pass --force.");

        string version = await registry.NextVersion(blickID, VersionChannel.Release);
        Log($"Minted release version {version}.");
        return version;
    }

    /// <summary>
    /// The paths a Blick's build reads, recomputed every publish: the project's directory, every
    /// ProjectReference's directory IF it lies INSIDE the repo root (outside-repo refs are skipped), and the
    /// build files (<c>global.json</c> — the SDK pin — and the rest of <see cref="RepoRootBuildFiles"/>) found
    /// from the project directory up to the repo root.
    /// </summary>
    private static IReadOnlyList<string> InputPaths(GitSnapshot git, string projectPath, string projectDirectory, XDocument project)
    {
        // The project directory always comes first, so the list is never empty.
        var paths = new List<string> { git.RelativePath(projectDirectory) };

        string repoRoot = Normalize(git.RepoRoot);
        foreach (var reference in project.Descendants().Where(element => element.Name.LocalName == "ProjectReference"))
        {
            string? include = reference.Attribute("Include")?.Value;
            if (string.IsNullOrWhiteSpace(include)) continue;
            // MSBuild Include paths use BACKSLASHES; Path/Uri do NOT normalise them — a Windows
            // '..\Backplane\…' sibling ref must fold to '../Backplane/…' before the inside-repo test.
            string referenced = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(projectDirectory, include.Replace('\\', '/'))))!;
            // This is a case-insensitive prefix test on normalized paths, up to a separator so that a
            // sibling such as /r-other is not inside /r. References outside the repo root add nothing.
            if ((Normalize(referenced) + "/").StartsWith(repoRoot + "/", StringComparison.OrdinalIgnoreCase))
                paths.Add(git.RelativePath(referenced));
        }

        // Walks upward from the project directory, collecting build files at each level while
        // still under the repo root.
        for (string directory = projectDirectory; Normalize(directory).StartsWith(repoRoot, StringComparison.OrdinalIgnoreCase); )
        {
            foreach (string file in RepoRootBuildFiles)
                if (File.Exists(Path.Combine(directory, file))) paths.Add(git.RelativePath(Path.Combine(directory, file)));
            // Stops at the root itself, so files above the repo are never read.
            if (string.Equals(Normalize(directory), repoRoot, StringComparison.OrdinalIgnoreCase)) break;
            // At the filesystem root this yields "", which fails the prefix test and ends the
            // loop.
            directory = Path.GetDirectoryName(directory) ?? "";
        }

        return paths;
    }

    /// <summary>
    /// Drops trailing slashes so that "/r/" and "/r" compare equal.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');

    /// <summary>
    /// Release gate: the project is built and tested in Release before the version is packed — a red build or
    /// test publishes no bits.
    /// </summary>
    private static void BuildAndTest(string projectPath)
    {
        Log("Building + testing (release gate)…");
        // A failing build or test throws ProcException, which aborts before pack.
        Proc.Run("dotnet", $"build \"{projectPath}\" -c Release --nologo");
        Proc.Run("dotnet", $"test \"{projectPath}\" -c Release --nologo --no-build");
    }

    /// <summary>Pack the project at the assigned version — the registry version becomes the package version.</summary>
    private static string Pack(string projectPath, string version)
    {
        Log($"Packing {Path.GetFileName(projectPath)} at {version}…");
        // A fresh directory per pack means FirstOrDefault can only find this pack's output.
        string outputDirectory = Path.Combine(Path.GetTempPath(), "blick-pack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outputDirectory);
        // -p:Version makes the package version equal the minted registry version.
        Proc.Run("dotnet", $"pack \"{projectPath}\" -c Release --nologo -p:Version={version} -o \"{outputDirectory}\"");

        string? package = Directory.EnumerateFiles(outputDirectory, "*.nupkg").FirstOrDefault();
        if (package is null) throw new PublishFailure($"Pack produced no .nupkg in {outputDirectory}.");
        return package;
    }

    /// <summary>The object behind the single machine-readable result line: the SDK's typed result plus the stamp's git ref.</summary>
    private static object Describe(PublishResult result, BlickProvenance? stamp) => new
    {
        ok = true,
        blickID = result.BlickID,
        group = result.Group,
        version = result.Version,
        status = result.Status.ToString(),
        sha512 = result.SHA512,
        sourceHash = result.SourceHash,
        superseded = result.Superseded,
        gitRef = stamp?.GitRef,
    };

    /// <summary>
    /// Takes the first element with that local name, ignoring namespaces. Blank text counts as
    /// absent.
    /// </summary>
    private static string? ElementValue(XDocument project, string name) =>
        project.Descendants().FirstOrDefault(element => element.Name.LocalName == name)?.Value?.Trim() is { Length: > 0 } value ? value : null;

    /// <summary>
    /// Progress goes to stderr so that stdout holds only the result line.
    /// </summary>
    private static void Log(string message) => Console.Error.WriteLine($"[blick-publish] {message}");
}
