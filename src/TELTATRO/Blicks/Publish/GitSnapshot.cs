using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.Blicks.Publish;

/// <summary>
/// Reads a git checkout holding the source the Blick is built from. Present only on a real checkout — the
/// tree from HEAD is the committed snapshot ("hash the source HEAD built", which is structural, replacing
/// "record HEAD after the fact").
/// </summary>
public sealed partial class GitSnapshot
{
    private readonly string _repoRoot;

    private GitSnapshot(string repoRoot) => _repoRoot = repoRoot;

    public string RepoRoot => _repoRoot;

    /// <summary>
    /// Proc trims git's output, so the root has no trailing newline. Outside a checkout, rev-parse
    /// fails and this throws ProcException.
    /// </summary>
    public static GitSnapshot Open(string startDirectory) =>
        new GitSnapshot(Proc.Run("git", "rev-parse --show-toplevel", workingDirectory: startDirectory));

    public string HeadSha() => Proc.Run("git", "rev-parse HEAD", workingDirectory: _repoRoot);

    /// <summary>
    /// True when any of the hashed files differ from HEAD or are untracked — the hash is HEAD's source, so
    /// the package must not be built from a tree that differs from it (`git status --porcelain` rather than
    /// `git diff`, which misses untracked files).
    /// </summary>
    public bool HasUncommittedChanges(IReadOnlyList<string> paths)
    {
        // Each path is quoted so that a path with spaces stays a single pathspec. Duplicates
        // differing only in case are listed once.
        var pathspec = string.Join(" ", paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(path => $"\"{path}\""));
        // Any porcelain line counts as a change, including "??" lines for untracked files.
        return !string.IsNullOrWhiteSpace(Proc.Run("git", $"status --porcelain -- {pathspec}", workingDirectory: _repoRoot));
    }

    /// <summary>The origin remote URL, or "" when there is none.</summary>
    public string RemoteURL()
    {
        try
        {
            // git exits non-zero when there is no origin remote, which maps to "".
            return Proc.Run("git", "remote get-url origin", workingDirectory: _repoRoot);
        }
        catch (ProcException)
        {
            return "";
        }
    }

    /// <summary>
    /// The current branch ref (full `refs/heads/...`), or — on a detached HEAD (CI clones, `git checkout
    /// --detach`) — `$BUILD_SOURCEBRANCH` as the fallback, else "". Used by the commit path.
    /// </summary>
    public string CurrentBranchRef()
    {
        try
        {
            // --quiet makes a detached HEAD fail silently with a non-zero exit, which triggers the
            // fallback.
            return Proc.Run("git", "symbolic-ref --quiet HEAD", workingDirectory: _repoRoot);
        }
        catch (ProcException)
        {
            return Environment.GetEnvironmentVariable("BUILD_SOURCEBRANCH") ?? "";
        }
    }

    /// <summary>
    /// Snapshot the working tree as an off-history commit without moving any branch: a temporary index,
    /// `read-tree HEAD` + `add -A` applies tracked and untracked changes, deletions, renames, and
    /// executable bits; the resulting tree is committed with HEAD as its parent, so the commit holds exactly
    /// this source. Requires a real checkout (current dir or a parent has .git).
    /// </summary>
    public string CreateSnapshotCommit()
    {
        // A fresh temp index per call keeps concurrent runs apart. The finally removes it even
        // when a git step fails.
        string indexFile = Path.Combine(Path.GetTempPath(), "blick-index-" + Guid.NewGuid().ToString("N"));
        var environment = new Dictionary<string, string>
        {
            ["GIT_INDEX_FILE"] = indexFile, // a SEPARATE index — the current branch ref never moves
        };
        try
        {
            // Seeding from HEAD keeps files that are tracked but match .gitignore. Starting from
            // an empty index, add -A would skip them.
            Proc.Run("git", "read-tree HEAD", workingDirectory: _repoRoot, environment: environment);
            Proc.Run("git", "add -A", workingDirectory: _repoRoot, environment: environment);
            string tree = Proc.Run("git", "write-tree", workingDirectory: _repoRoot, environment: environment);
            // commit-tree prints the new commit sha, and no ref points at it. Its sha changes with
            // every call because the timestamp differs, but SourceHash reads only blob shas, so an
            // unchanged tree hashes the same.
            return Proc.Run("git", $"commit-tree {tree} -p HEAD -m \"blick source snapshot\"",
                workingDirectory: _repoRoot, environment: environment);
        }
        finally
        {
            if (File.Exists(indexFile)) File.Delete(indexFile);
        }
    }

    /// <summary>
    /// The source-content hash at a given commit — the vanity key (same-byte build = same hash). Each input
    /// path is listed recursively with `git ls-tree -r` (a path the commit doesn't hold contributes nothing);
    /// every blob or gitlink entry becomes a <c>&lt;path&gt;TAB&lt;object sha&gt;</c> line, and the hash is the
    /// lowercase-hex sha256 of those lines, sorted ordinally and joined by newlines.
    /// </summary>
    public string SourceHash(string commitish, IReadOnlyList<string> inputPaths)
    {
        var lines = new List<string>();
        // Case-insensitive dedup means each path's entries enter the preimage once.
        foreach (string path in inputPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string listing;
            try
            {
                // core.quotepath=false prints non-ASCII paths literally, so the preimage holds the
                // real names. If ls-tree fails, that path is skipped and adds no lines.
                listing = Proc.Run("git", $"-c core.quotepath=false ls-tree -r {commitish} -- \"{path}\"", workingDirectory: _repoRoot);
            }
            catch (ProcException)
            {
                continue;
            }
            lines.AddRange(ParseTreeEntries(listing));
        }
        return HashPreimage(lines);
    }

    /// <summary>Turns `git ls-tree` output into <c>&lt;path&gt;TAB&lt;object sha&gt;</c> lines (blobs and gitlinks only).</summary>
    internal static IEnumerable<string> ParseTreeEntries(string listing)
    {
        foreach (string line in listing.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The \r is trimmed so a CRLF-terminated line still matches the $-anchored pattern.
            var match = TreeEntryPattern().Match(line.TrimEnd('\r'));
            // The output is reordered to path first. For example, "100644 blob <sha>\tsrc/A.cs"
            // becomes "src/A.cs\t<sha>".
            if (match.Success) yield return match.Groups[2].Value + "\t" + match.Groups[1].Value;
        }
    }

    /// <summary>sha256 (lowercase hex) of the lines sorted ordinally and joined by '\n'.</summary>
    internal static string HashPreimage(IReadOnlyList<string> lines)
    {
        // Sorting a copy leaves the caller's list untouched. Ordinal order makes the hash
        // independent of input path order and culture.
        var sorted = new List<string>(lines);
        sorted.Sort(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', sorted))));
    }

    /// <summary>
    /// The snapshot goes to a ref outside refs/heads, so no branch moves.
    /// </summary>
    public void PushSourceRef(string snapshotCommit, string sourceRef) =>
        Proc.Run("git", $"push origin {snapshotCommit}:{sourceRef}", workingDirectory: _repoRoot);

    public void DeleteSourceRef(string sourceRef) =>
        Proc.Run("git", $"push origin --delete {sourceRef}", workingDirectory: _repoRoot);

    /// <summary>
    /// Forward slashes keep pathspecs and preimage paths the same on every OS.
    /// </summary>
    public string RelativePath(string absolutePath) => Path.GetRelativePath(_repoRoot, absolutePath).Replace('\\', '/');

    /// <summary>
    /// Only blob and gitlink (commit) entries match. Tree lines never appear because ls-tree runs
    /// with -r.
    /// </summary>
    [GeneratedRegex(@"^\d+ (?:blob|commit) ([0-9a-f]+)\t(.+)$")]
    private static partial Regex TreeEntryPattern();
}
