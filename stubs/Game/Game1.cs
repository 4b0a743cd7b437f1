/*
 * Stand-in of the game's main class, for building and running the mods outside the game: the
 * static world state (players, locations, date, menus, warps) with plain bodies. Warps wait in
 * locationRequest until the host's next frame calls completeWarp. The night's date change runs in
 * the _newDayAfterFade iterator, whose "dayOfMonth == 1" check before OnNewSeason is the shape the
 * season transpiler rewrites.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.Network;

namespace StardewValley;

public enum Season { Spring, Summer, Fall, Winter }

public class Game1 : Game
{
    public const int tileSize = 64;
    public static Game1 game1 = null!;
    public GraphicsDeviceManager graphics;

    public static Farmer player = null!;
    /// <summary>The master player; the local player when this instance hosts.</summary>
    public static Farmer? serverHost;
    /// <summary>True on a joined player's instance.</summary>
    public static bool isClient;
    public static Client? client;
    public static Multiplayer multiplayer = new();
    public static readonly NetRoot<NetWorldState> netWorldState = new(new NetWorldState());
    public static IList<GameLocation> locations = new List<GameLocation>();
    private static readonly Dictionary<string, GameLocation> locationLookup = new(StringComparer.OrdinalIgnoreCase);
    public static GameLocation currentLocation = null!;
    public static LocationRequest? locationRequest;
    private static Point warpTile;

    public static int year = 1, dayOfMonth = 1, timeOfDay = 600;
    public static Season season;
    /// <summary>How many times the overnight new-season setup ran.</summary>
    public static int seasonSetups;
    public static bool newDay, eventUp, dialogueUp, freezeControls, globalFade, fadeToBlack;
    public static float fadeToBlackAlpha, flashAlpha;
    public static object? currentMinigame;
    public static ChatBox? chatBox;
    public static IClickableMenu? activeClickableMenu;
    public static readonly List<HUDMessage> hudMessages = [];
    public static readonly LocalizedContentManager content = new();
    public static xTile.Dimensions.Rectangle viewport = new(0, 0, 1280, 720), uiViewport = new(0, 0, 1280, 720);
    public static SpriteFont smallFont = null!, dialogueFont = null!;
    public static Texture2D staminaRect = null!, fadeToBlackRect = null!;
    public static Point mouse;

    public bool IsSaving { get; set; }
    public bool IsMainInstance => true;

    public Game1()
    {
        game1 = this;
        graphics = new GraphicsDeviceManager(this);
    }

    public static Farmer MasterPlayer => serverHost ?? player;
    public static bool IsMasterGame => !isClient;
    public static bool IsClient => isClient;
    public static IList<string> mailbox => player.mailbox;

    public static Farmer? GetPlayer(long id) =>
        getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == id);
    public static IEnumerable<Farmer> getAllFarmers() => new[] { MasterPlayer }.Concat(getAllFarmhands());
    public static IEnumerable<Farmer> getAllFarmhands() => netWorldState.Value.farmhandData.Pairs.Select(pair => pair.Value);
    public static IEnumerable<Farmer> getOnlineFarmers() => getAllFarmers().Where(farmer => farmer.isOnline);

    public static GameLocation? getLocationFromName(string name) => getLocationFromName(name, false);

    public static GameLocation? getLocationFromName(string name, bool isStructure)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (locationLookup.TryGetValue(name, out GameLocation? cached)) return cached;
        GameLocation? found = locations.FirstOrDefault(location => location.NameOrUniqueName == name)
            ?? locations.FirstOrDefault(location => location.Name == name);
        if (found == null)
            foreach (GameLocation location in locations)
                if ((found = findStructure(location, name)) != null) break;
        if (found != null) locationLookup[name] = found;
        return found;
    }

    public static GameLocation? findStructure(GameLocation parent, string name) =>
        parent.buildings.Select(building => building.GetIndoors()).FirstOrDefault(indoors => indoors?.NameOrUniqueName == name);

    public static void flushLocationLookup() => locationLookup.Clear();

    public static void removeLocationFromLocationLookup(GameLocation location)
    {
        foreach (string key in locationLookup.Where(pair => pair.Value == location).Select(pair => pair.Key).ToList())
            locationLookup.Remove(key);
    }

    public static Farm getFarm() => (Farm)getLocationFromName("Farm")!;

    public static LocationRequest getLocationRequest(string locationName, bool isStructure = false) =>
        new(locationName, isStructure, getLocationFromName(locationName, isStructure));

    public static void warpFarmer(string locationName, int tileX, int tileY, int facingDirectionAfterWarp, bool isStructure) =>
        warpFarmer(getLocationRequest(locationName, isStructure), tileX, tileY, facingDirectionAfterWarp);

    public static void warpFarmer(LocationRequest locationRequest, int tileX, int tileY, int facingDirectionAfterWarp)
    {
        Game1.locationRequest = locationRequest;
        warpTile = new Point(tileX, tileY);
        player.FacingDirection = facingDirectionAfterWarp;
    }

    /// <summary>Finishes a pending warp; returns the location left, or null when none was pending or its target is unknown.</summary>
    public static GameLocation? completeWarp()
    {
        LocationRequest? request = locationRequest;
        locationRequest = null;
        GameLocation? target = request?.Location ?? (request == null ? null : getLocationFromName(request.Name, request.IsStructure));
        if (target == null) return null;
        GameLocation old = currentLocation;
        currentLocation = player.currentLocation = target;
        player.Position = new Vector2(warpTile.X * tileSize, warpTile.Y * tileSize);
        request!.Loaded(target);
        return old;
    }

    public static NetRoot<T> readObjectFull<T>(BinaryReader reader) where T : class
    {
        var value = (GameLocation)Activator.CreateInstance(Type.GetType(reader.ReadString(), true)!, reader.ReadString(), reader.ReadString())!;
        value.uniqueName.Value = reader.ReadString() is { Length: > 0 } unique ? unique : null;
        return new NetRoot<T>((value as T)!);
    }

    /// <summary>
    /// includeEventActors is ignored and only the locations' characters lists are searched, while
    /// the game also looks through the current event's actors when it is true.
    /// </summary>
    public static NPC? getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false) =>
        locations.SelectMany(location => location.characters).FirstOrDefault(npc => npc.Name == name && (!mustBeVillager || npc.IsVillager));

    public static T? getCharacterFromName<T>(string name, bool mustBeVillager = true) where T : NPC =>
        getCharacterFromName(name, mustBeVillager) as T;

    public static void addHUDMessage(HUDMessage message) => hudMessages.Add(message);

    /// <summary>
    /// sendToEveryone is ignored and the mail is queued for the local player only, while the game
    /// sends such mail to every farmer.
    /// </summary>
    public static void addMailForTomorrow(string mailName, bool noLetter = false, bool sendToEveryone = false) =>
        player.mailForTomorrow.Add(mailName + (noLetter ? "%&NL&%" : ""));

    public static void drawObjectDialogue(string dialogue) => activeClickableMenu = new DialogueBox(dialogue);

    public static void exitActiveMenu() => activeClickableMenu = null;

    public static void ExitToTitle(Action? onExited = null)
    {
        activeClickableMenu = new TitleMenu();
        onExited?.Invoke();
    }

    public static void globalFadeToBlack(Action? afterFade = null, float fadeSpeed = 0.02f)
    {
        globalFade = true;
        afterFade?.Invoke();
        globalFade = false;
    }

    public static bool isFestival() => currentLocation?.currentEvent?.isFestival == true;
    public static int getMouseX() => mouse.X;
    public static int getMouseY() => mouse.Y;

    /// <summary>Breaks text into lines no wider than width; without a font, it is returned as it is.</summary>
    public static string parseText(string text, SpriteFont? font, int width)
    {
        if (font == null) return text;
        var lines = new List<string>();
        string line = "";
        foreach (string word in text.Split(' '))
        {
            string next = line.Length == 0 ? word : line + " " + word;
            if (font.MeasureString(next).X > width && line.Length > 0) { lines.Add(line); line = word; }
            else line = next;
        }
        lines.Add(line);
        return string.Join("\n", lines);
    }

    /// <summary>Starts the night: the date moves on at once.</summary>
    public static void NewDay(float timeToPause)
    {
        using IEnumerator<int> steps = _newDayAfterFade();
        // This drains the iterator in one call, where the game steps it over frames after fading
        // to black, so everything hooked into the night has run before NewDay returns; timeToPause
        // is ignored.
        while (steps.MoveNext()) { }
    }

    private static IEnumerator<int> _newDayAfterFade()
    {
        newDay = true;
        yield return 0;
        if (nightDateChange?.Invoke() != true)
        {
            dayOfMonth++;
            if (dayOfMonth > 28)
            {
                dayOfMonth = 1;
                season = (Season)(((int)season + 1) % 4);
                if (season == Season.Spring) year++;
            }
        }
        if (dayOfMonth == 1)
            OnNewSeason();
        timeOfDay = 600;
        newDay = false;
        yield return 1;
    }

    /// <summary>Asked at night before the date moves on; a host-side mod that sets the date itself answers true.</summary>
    public static Func<bool>? nightDateChange;

    public static void OnNewSeason()
    {
        seasonSetups++;
        foreach (GameLocation location in locations) location.seasonUpdate();
    }
}

public sealed class LocationRequest(string name, bool isStructure, GameLocation? location)
{
    public string Name { get; set; } = name;
    public bool IsStructure { get; set; } = isStructure;
    public GameLocation? Location { get; set; } = location;
    public event Action<GameLocation>? OnLoad;
    public bool IsRequestFor(GameLocation location) => Location == location || Name == location.NameOrUniqueName;
    public void Loaded(GameLocation location) => OnLoad?.Invoke(location);
}

public sealed class HUDMessage(string message, int whatType = 2)
{
    public const int error_type = 3;
    public string message = message;
    public int whatType = whatType;
}

public sealed class ChatBox
{
    public bool active;
    public bool isActive() => active;
}

/// <summary>Plain content: strings are answered by their key's last part, data assets from registered tables.</summary>
public sealed class LocalizedContentManager
{
    public readonly Dictionary<string, object> assets = [];
    public string LoadString(string path) => assets.TryGetValue(path, out object? text) ? (string)text : path[(path.LastIndexOf(':') + 1)..];
    /// <summary>
    /// A missing asset gives a new, empty T here, while the game's content manager throws for an
    /// asset it cannot find.
    /// </summary>
    public T Load<T>(string assetName) where T : new() => assets.TryGetValue(assetName, out object? asset) ? (T)asset : new T();
}
