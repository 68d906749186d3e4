namespace VersionLock.App;

/// <summary>A balloon notification.</summary>
public sealed record TrayTipArgs(string Title, string Text, bool Warning);
