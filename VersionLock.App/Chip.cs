/*
 * Pairs a label with a tone, muted by default, for one status chip.
 */
namespace VersionLock.App;
public sealed record Chip(string Text, Tone Tone = Tone.Muted);
