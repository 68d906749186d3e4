/*
 * Holds a game's updates through its app manifest: Steam's AutoUpdateBehavior setting (1 updates
 * only when the game is launched) and the file's read-only attribute, which keeps Steam from
 * rewriting it. The manifest is backed up before every change, and only the one value changes.
 */
using System.Text.RegularExpressions;
using VersionLock.Core.Steam;

namespace VersionLock.Core.Hold;

public sealed class UpdateHold
{
    private static readonly Regex BehaviorLine = new("(\"AutoUpdateBehavior\"\\s+\")([^\"]*)(\")", RegexOptions.IgnoreCase);

    /// <summary>
    /// Copies the manifest into <paramref name="backupDir"/>, then sets AutoUpdateBehavior to
    /// <paramref name="behavior"/>, adding the key to AppState where it is missing. A read-only
    /// manifest is written and stays read-only; a file that isn't an app manifest is a FormatException.
    /// </summary>
    public void SetUpdateBehavior(SteamApp app, int behavior, string backupDir)
    {
        var path = app.ManifestPath;
        var text = File.ReadAllText(path);
        if (VdfReader.Parse(text).Block("AppState") is null)
            throw new FormatException($"{path} isn't a Steam app manifest.");

        Directory.CreateDirectory(backupDir);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        var backup = Path.Combine(backupDir, $"appmanifest_{app.AppId} {stamp}.acf");
        for (var n = 2; File.Exists(backup); n++) backup = Path.Combine(backupDir, $"appmanifest_{app.AppId} {stamp} ({n}).acf");
        File.Copy(path, backup);

        if (BehaviorLine.IsMatch(text))
        {
            text = BehaviorLine.Replace(text, m => m.Groups[1].Value + behavior + m.Groups[3].Value, 1);
        }
        else
        {
            // AppState is the file's only block, so its closing brace is the last one.
            var newline = text.Contains("\r\n") ? "\r\n" : "\n";
            var end = text.LastIndexOf('}');
            text = text[..end] + $"\t\"AutoUpdateBehavior\"\t\t\"{behavior}\"{newline}" + text[end..];
        }

        var readOnly = File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        if (readOnly) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        try { File.WriteAllText(path, text); }
        finally { if (readOnly) File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly); }
    }

    public static void SetManifestReadOnly(SteamApp app, bool readOnly)
    {
        var attributes = File.GetAttributes(app.ManifestPath);
        File.SetAttributes(app.ManifestPath, readOnly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
    }
}
