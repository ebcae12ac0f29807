namespace SpeakerBoxDesigner.Models;

/// <summary>A culture-agnostic diagnostic: an invariant KEY + invariant-rendered ARGS. The
/// view resolves it through its strings catalogue, so domain models never hold translated
/// strings. Args carry PRE-FORMATTED (invariant) values.</summary>
public record Msg(string Key, params object[] Args);
