namespace TELTATRO.Blicks.Publish;

/// <summary>A publish or hash that can't go on — bad arguments, a refused check, or a registry's refusal.</summary>
public sealed class PublishFailure(string message) : Exception(message);
