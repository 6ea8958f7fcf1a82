using TELTATRO.Blicks.Contracts.Registry.Classification;

namespace TELTATRO.Blicks.Contracts.Registry.Catalog;

/// <summary>One published version of a Blick, as the registry lists it.</summary>
public sealed record BlickVersion(string Version, VersionLifecycle? Lifecycle);

public sealed record VersionLifecycle(VersionStatus Status);
