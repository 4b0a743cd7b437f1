/*
 * Stand-in of the mod loader's API (StardewModdingAPI), for building and running the mods outside
 * the game: the base Mod class, the helper a mod receives in Entry, its events, translations,
 * config, mod registry and multiplayer messages. The example host fills these in and raises the
 * events; nothing here is the real loader.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI;

public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

public enum SButton
{
    None, Enter, Escape, Space, T, A, B, C, D, E, F, Q, S, W, X, Y,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, MouseLeft, MouseRight
}

public interface IMonitor { void Log(string message, LogLevel level = LogLevel.Trace); }

/// <summary>Writes "[mod] LEVEL message" lines to the given writer (the console by default).</summary>
public sealed class Monitor(string source, TextWriter? output = null) : IMonitor
{
    public void Log(string message, LogLevel level = LogLevel.Trace) =>
        (output ?? Console.Out).WriteLine($"[{source}] {level.ToString().ToUpperInvariant()} {message}");
}

public interface ISemanticVersion { bool IsOlderThan(string other); }

public sealed record SemanticVersion(string Text) : ISemanticVersion
{
    /// <summary>
    /// System.Version.Parse throws on a prerelease tag such as 1.0.0-beta, which SMAPI's semantic
    /// versions accept and order.
    /// </summary>
    public bool IsOlderThan(string other) => Version.Parse(Text) < Version.Parse(other);
    public override string ToString() => Text;
}

public interface IManifest
{
    string UniqueID { get; }
    string Name { get; }
    ISemanticVersion Version { get; }
}

/// <summary>A mod's manifest.json.</summary>
public sealed class Manifest : IManifest
{
    public string UniqueID { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonPropertyName("Version")] public string VersionText { get; set; } = "0.0.0";
    public string EntryDll { get; set; } = "";
    [JsonIgnore] public ISemanticVersion Version => new SemanticVersion(VersionText);
}

public abstract class Mod
{
    public IManifest ModManifest { get; set; } = null!;
    public IMonitor Monitor { get; set; } = null!;
    public IModHelper Helper { get; set; } = null!;
    public abstract void Entry(IModHelper helper);
}

/// <summary>Game state as mods see it; the host sets IsWorldReady.</summary>
public static class Context
{
    public static bool IsWorldReady { get; set; }
    public static bool IsMainPlayer => IsWorldReady && Game1.IsMasterGame;
    public static bool IsPlayerFree => IsWorldReady && Game1.activeClickableMenu == null &&
        !Game1.eventUp && !Game1.dialogueUp && Game1.currentMinigame == null && !Game1.freezeControls;
}

public sealed class Translation(string key, string? text)
{
    public override string ToString() => text ?? "(no translation:" + key + ")";
    public static implicit operator string(Translation translation) => translation.ToString();
}

public interface ITranslationHelper
{
    Translation Get(string key);
    Translation Get(string key, object tokens);
}

public sealed class TranslationHelper(IDictionary<string, string> texts) : ITranslationHelper
{
    public Translation Get(string key) => new(key, texts.TryGetValue(key, out string? text) ? text : null);

    /// <summary>Replaces each {{token}} with the value of the token object's property of that name.</summary>
    public Translation Get(string key, object tokens)
    {
        if (!texts.TryGetValue(key, out string? text)) return new(key, null);
        // Tokens match property names exactly, and a dictionary passed as tokens gives its own
        // properties, such as Count, rather than its entries; SMAPI matches token names ignoring
        // case and accepts dictionaries.
        foreach (var property in tokens.GetType().GetProperties())
            text = text.Replace("{{" + property.Name + "}}", Convert.ToString(property.GetValue(tokens), System.Globalization.CultureInfo.CurrentCulture));
        return new(key, text);
    }
}

public interface IModRegistry { bool IsLoaded(string uniqueId); }

public sealed class ModRegistry(IEnumerable<string> loaded) : IModRegistry
{
    public bool IsLoaded(string uniqueId) => loaded.Contains(uniqueId, StringComparer.OrdinalIgnoreCase);
}

public interface IInputHelper { void Suppress(SButton button); }

public sealed class InputHelper : IInputHelper
{
    public HashSet<SButton> Suppressed { get; } = [];
    public void Suppress(SButton button) => Suppressed.Add(button);
}

public interface IMultiplayerPeerMod
{
    string ID { get; }
    ISemanticVersion Version { get; }
}

public sealed record MultiplayerPeerMod(string ID, ISemanticVersion Version) : IMultiplayerPeerMod;

public interface IMultiplayerPeer
{
    long PlayerID { get; }
    bool IsHost { get; }
    IMultiplayerPeerMod? GetMod(string id);
}

public sealed class MultiplayerPeer(long playerId, bool isHost, IEnumerable<IMultiplayerPeerMod> mods) : IMultiplayerPeer
{
    public long PlayerID => playerId;
    public bool IsHost => isHost;
    public IMultiplayerPeerMod? GetMod(string id) => mods.FirstOrDefault(mod => string.Equals(mod.ID, id, StringComparison.OrdinalIgnoreCase));
}

public interface IMultiplayerHelper
{
    IMultiplayerPeer? GetConnectedPlayer(long id);
    void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null);
}

/// <summary>A mod message in flight: its JSON body, sender and addressees.</summary>
public sealed record ModMessage(string FromModID, long FromPlayerID, string Type, string Json, string[]? ModIDs, long[]? PlayerIDs);

public sealed class MultiplayerHelper(string modId, Action<ModMessage> send) : IMultiplayerHelper
{
    public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>The peers the local player is connected to, kept by the host.</summary>
    public static Dictionary<long, IMultiplayerPeer> Peers { get; } = [];
    public IMultiplayerPeer? GetConnectedPlayer(long id) => Peers.GetValueOrDefault(id);
    public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null) =>
        send(new(modId, Game1.player.UniqueMultiplayerID, messageType, JsonSerializer.Serialize(message, Json), modIDs, playerIDs));
}

public interface IModHelper
{
    string DirectoryPath { get; }
    IModEvents Events { get; }
    IModRegistry ModRegistry { get; }
    ITranslationHelper Translation { get; }
    IInputHelper Input { get; }
    IMultiplayerHelper Multiplayer { get; }
    TConfig ReadConfig<TConfig>() where TConfig : class, new();
}

public sealed class ModHelper(string directory, IModEvents events, IModRegistry registry, ITranslationHelper translation,
    IInputHelper input, IMultiplayerHelper multiplayer) : IModHelper
{
    public string DirectoryPath => directory;
    public IModEvents Events => events;
    public IModRegistry ModRegistry => registry;
    public ITranslationHelper Translation => translation;
    public IInputHelper Input => input;
    public IMultiplayerHelper Multiplayer => multiplayer;

    /// <summary>Reads config.json from the mod's folder, writing the defaults there when it is missing.</summary>
    public TConfig ReadConfig<TConfig>() where TConfig : class, new()
    {
        string file = Path.Combine(directory, "config.json");
        if (File.Exists(file))
            return JsonSerializer.Deserialize<TConfig>(File.ReadAllText(file), MultiplayerHelper.Json) ?? new();
        TConfig config = new();
        File.WriteAllText(file, JsonSerializer.Serialize(config, new JsonSerializerOptions(MultiplayerHelper.Json) { WriteIndented = true }));
        return config;
    }
}
