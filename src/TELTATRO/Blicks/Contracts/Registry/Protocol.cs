using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Protocol;

/// <summary>The provenance stamp published with a candidate or release: which source, at which ref and commit, of which repo.</summary>
public sealed record BlickProvenance(string SourceHash, SourceKind Kind, string Ref, string Commit, string Repo)
{
    /// <summary>For example "refs/heads/main@&lt;sha&gt;".</summary>
    public string GitRef => $"{Ref}@{Commit}";
}

/// <summary>The registry's answer to a publish. Superseded lists the versions this publish superseded.</summary>
public sealed record PublishResult(string BlickID, string? Group, string Version, VersionStatus Status, string SHA512, string? SourceHash, IReadOnlyList<string> Superseded);
