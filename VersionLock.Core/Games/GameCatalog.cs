/*
 * The downgrade guide's games, read once from catalog.json inside this library.
 */
using System.Text.Json;

namespace VersionLock.Core.Games;

public sealed class GameCatalog
{
    private readonly Dictionary<string, GameInfo> _games;

    public GameCatalog()
    {
        using var stream = typeof(GameCatalog).Assembly.GetManifestResourceStream("VersionLock.Core.Games.catalog.json")!;
        _games = JsonSerializer.Deserialize<Dictionary<string, GameInfo>>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    /// <summary>The game with this Steam app id, or null when the guide doesn't cover it.</summary>
    public GameInfo? Find(string appId) => _games.GetValueOrDefault(appId);
}
