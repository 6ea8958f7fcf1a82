namespace TELTATRO.Blicks.Publish;

/// <summary>Where the source hash comes from: a snapshot commit of the working tree (the default), or HEAD.</summary>
public enum SourceMode
{
    Snapshot,
    Commit,
}
