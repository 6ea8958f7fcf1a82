namespace TELTATRO.Blicks.Contracts.Registry.Classification;

/// <summary>The channel a version is minted on: a builder-named scratch pre-release, or a bare version.</summary>
public enum VersionChannel
{
    Scratch,
    Release,
}

/// <summary>What a provenance stamp's ref names: a real branch, or a hidden snapshot source ref.</summary>
public enum SourceKind
{
    Branch,
    Snapshot,
}

/// <summary>A published version's lifecycle status.</summary>
public enum VersionStatus
{
    Scratch,
    Candidate,
    Release,
    Superseded,
}
