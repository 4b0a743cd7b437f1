/*
 * Stand-in of the game's locations and buildings, for building and running the mods outside the
 * game: farms with houses, mailboxes and shipping bins, the community center, museum, Joja store,
 * town and the other places the mods patch, each doing its plain work on fields. Where a mod's
 * transpiler rewrites a method, the method holds the calls and field loads it looks for.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.GameData.Buildings;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Triggers;
using xTile.Dimensions;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace StardewValley
{
    public class GameLocation
    {
        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);

        public readonly NetString name = new(), uniqueName = new(), mapPath = new();
        public readonly NetBool isStructure = new(), isAlwaysActive = new();
        public readonly NetCollection<Building> buildings = new();
        public readonly List<NPC> characters = [];
        public ModDataDictionary modData { get; } = new();
        public Event? currentEvent;
        public afterQuestionBehavior? afterQuestion;
        public Building? ParentBuilding;
        public string? loadedMap;
        public Season? lastSeasonUpdate;
        public bool removed;
        private NetRoot<GameLocation>? root;

        public GameLocation() { }
        public GameLocation(string mapPath, string name) { this.mapPath.Value = mapPath; this.name.Value = name; }

        public string Name => name.Value!;
        public string NameOrUniqueName => uniqueName.Value ?? name.Value!;
        public bool IsFarm { get; set; }
        public bool IsOutdoors { get; set; }
        public NetRoot<GameLocation> Root => GetParentLocation()?.Root ?? (root ??= new NetRoot<GameLocation>(this));

        public GameLocation? GetParentLocation() => ParentBuilding?.GetParentLocation();
        public virtual void reloadMap() => loadedMap = mapPath.Value;
        public virtual void OnRemoved() => removed = true;
        public virtual void seasonUpdate() => lastSeasonUpdate = Game1.season;
        public virtual void draw(SpriteBatch b) { }
        public virtual void UpdateWhenCurrentLocation(GameTime time) { }

        public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior)
        {
            afterQuestion = afterDialogueBehavior;
            Game1.activeClickableMenu = new DialogueBox(question, answerChoices);
        }

        /// <summary>"Sleep_Yes" puts the player to bed, who then sleeps through to the next day.</summary>
        public virtual bool answerDialogueAction(string questionAndAnswer, string[]? questionParams)
        {
            if (questionAndAnswer != "Sleep_Yes") return false;
            Game1.player.isInBed.Value = true;
            Game1.player.CanMove = false;
            return true;
        }

        /// <summary>The theater's four doors all need the community center's theater mail.</summary>
        public virtual bool performAction(string[] action, Farmer who, Location tileLocation)
        {
            switch (action[0])
            {
                case "Theater_Entrance":
                    if (!Game1.MasterPlayer.hasOrWillReceiveMail("ccMovieTheater")) return false;
                    Game1.warpFarmer("MovieTheater", 13, 15, 0, false);
                    return true;
                case "Theater_BoxOffice":
                    if (!Game1.MasterPlayer.hasOrWillReceiveMail("ccMovieTheater")) return false;
                    Game1.drawObjectDialogue("Theater_BoxOffice");
                    return true;
                case "Theater_Poster":
                    if (!Game1.MasterPlayer.hasOrWillReceiveMail("ccMovieTheater")) return false;
                    Game1.drawObjectDialogue("Theater_Poster");
                    return true;
                case "Theater_Exit":
                    if (!Game1.MasterPlayer.hasOrWillReceiveMail("ccMovieTheater")) return false;
                    Game1.warpFarmer("Town", 95, 51, 2, false);
                    return true;
                default:
                    return false;
            }
        }

        public virtual bool TryGetLocationEvents(out string assetName, out Dictionary<string, string> events)
        {
            assetName = "Data\\Events\\" + Name;
            events = Game1.content.Load<Dictionary<string, string>>(assetName);
            return events.Count > 0;
        }

        protected virtual bool IgnoreTouchActions() => Game1.eventUp;

        /// <summary>Starts the first unseen event whose preconditions all pass.</summary>
        public virtual void checkForEvents()
        {
            if (Game1.eventUp || !TryGetLocationEvents(out _, out var events)) return;
            foreach (var entry in events)
            {
                string[] conditions = Event.SplitPreconditions(entry.Key);
                if (Game1.player.eventsSeen.Contains(conditions[0]) ||
                    !conditions.Skip(1).All(condition => Event.CheckPrecondition(this, conditions[0], condition))) continue;
                currentEvent = new Event(entry.Value, conditions[0]);
                Game1.player.eventsSeen.Add(conditions[0]);
                Game1.eventUp = true;
                return;
            }
        }

        /// <summary>
        /// magicalConstruction is ignored in this stub and every building is finished at once,
        /// unlike the game, where a building that is not magical takes days to construct.
        /// </summary>
        public bool buildStructure(string typeId, BuildingData data, Vector2 tileLocation, Farmer who, out Building? constructed,
            bool magicalConstruction = false, bool skipSafetyChecks = false)
        {
            constructed = Building.CreateInstanceFromId(typeId, tileLocation);
            if (buildStructure(constructed, tileLocation, who, skipSafetyChecks)) return true;
            constructed = null;
            return false;
        }

        public bool buildStructure(Building building, Vector2 tileLocation, Farmer who, bool skipSafetyChecks = false)
        {
            // In this stub only another building with the same corner tile blocks placement,
            // unlike the game, which checks every tile of the new building's footprint.
            if (!skipSafetyChecks && buildings.Any(other => other.tileX.Value == (int)tileLocation.X && other.tileY.Value == (int)tileLocation.Y))
                return false;
            building.tileX.Value = (int)tileLocation.X;
            building.tileY.Value = (int)tileLocation.Y;
            building.parentLocationName = NameOrUniqueName;
            buildings.Add(building);
            return true;
        }
    }

    public sealed class Event(string script, string id)
    {
        public readonly string eventCommands = script, id = id;
        public bool isFestival;

        public static string[] SplitPreconditions(string key) => key.Split('/');

        public static bool CheckPrecondition(GameLocation location, string eventId, string precondition)
        {
            string[] parts = precondition.Split(' ', 2);
            string argument = parts.Length > 1 ? parts[1] : "";
            return parts[0] switch
            {
                "H" or "IsHost" => Game1.IsMasterGame,
                "Hn" => Game1.MasterPlayer.mailReceived.Contains(argument),
                "Hl" => !Game1.MasterPlayer.mailReceived.Contains(argument),
                "LocalMail" => Game1.player.mailReceived.Contains(argument),
                "!LocalMail" => !Game1.player.mailReceived.Contains(argument),
                "e" => Game1.player.eventsSeen.Contains(argument),
                "J" or "JojaBundlesDone" => Game1.MasterPlayer.mailReceived.Contains("JojaMember"),
                _ => true
            };
        }
    }

    public class Farm : GameLocation
    {
        public Item? lastItemShipped;
        public readonly NetBool greenhouseUnlocked = new();
        public readonly Inventory sharedShippingBin = [];
        /// <summary>Whether the last draw showed the mail marker over the mailbox.</summary>
        public bool mailMarkerShown;

        public Farm() { }
        public Farm(string mapPath, string name) : base(mapPath, name) { IsFarm = true; IsOutdoors = true; }

        public void AddDefaultBuildings(bool load = true)
        {
            if (buildings.Any(building => building.buildingType.Value == "Farmhouse")) return;
            buildStructure(new Building("Farmhouse", new Vector2(59, 11)), new Vector2(59, 11), Game1.player, true);
            buildStructure(new GreenhouseBuilding(), new Vector2(25, 10), Game1.player, true);
            buildStructure(new ShippingBin(this), new Vector2(71, 14), Game1.player, true);
        }

        public Building? GetMainFarmHouse() => buildings.FirstOrDefault(building => building.buildingType.Value == "Farmhouse");

        public IInventory getShippingBin(Farmer who) =>
            who.team.useSeparateWallets.Value ? who.personalShippingBin.Value! : sharedShippingBin;

        public void shipItem(Item i, Farmer who)
        {
            getShippingBin(who).Add(i);
            lastItemShipped = i;
        }

        public Point GetMainMailboxPosition() => GetMainFarmHouse()?.getMailboxPosition() ?? new Point(68, 16);

        public override void draw(SpriteBatch b)
        {
            mailMarkerShown = Game1.mailbox.Count > 0;
            if (mailMarkerShown && b != null)
            {
                Point mailbox = GetMainMailboxPosition();
                // This stub draws the mail marker as a plain white 16 by 32 box, where the game
                // draws its mail icon sprite.
                b.Draw(Game1.staminaRect, new Rectangle(mailbox.X * 64 - Game1.viewport.X, mailbox.Y * 64 - 96 - Game1.viewport.Y, 16, 32), Color.White);
            }
        }

        /// <summary>The greenhouse opens once the host has finished the pantry.</summary>
        public void resetSharedState()
        {
            if (Utility.doesMasterPlayerHaveMailReceivedButNotMailForTomorrow("ccPantry"))
                greenhouseUnlocked.Value = true;
        }
    }
}

namespace StardewValley.GameData.Buildings
{
    public sealed class BuildingData
    {
        public string? IndoorMapType { get; set; }
        public string? IndoorMap { get; set; }
    }
}

namespace StardewValley.GameData.Locations
{
    public sealed class LocationData
    {
        public string? DisplayName { get; set; }
    }
}

namespace StardewValley.GameData
{
    public sealed class MuseumRewards
    {
        public List<string> Actions { get; set; } = [];
    }
}

namespace StardewValley.Buildings
{
    public class Building
    {
        /// <summary>
        /// This stub uses a fixed table of four building types, unlike the game, which loads
        /// building data from its Data/Buildings asset.
        /// </summary>
        public static readonly Dictionary<string, BuildingData> Data = new()
        {
            ["Cabin"] = new() { IndoorMapType = "StardewValley.Locations.Cabin", IndoorMap = "Cabin" },
            ["Farmhouse"] = new() { IndoorMapType = "StardewValley.Locations.FarmHouse", IndoorMap = "FarmHouse" },
            ["Greenhouse"] = new() { IndoorMap = "Greenhouse" },
            ["Shipping Bin"] = new()
        };
        public readonly NetString buildingType = new();
        public readonly NetInt tileX = new(), tileY = new();
        public readonly NetPoint humanDoor = new(new Point(2, 3));
        public readonly NetRef<GameLocation> indoors = new();
        public string? parentLocationName;

        public Building() { }
        public Building(string type, Vector2 tile)
        {
            buildingType.Value = type;
            tileX.Value = (int)tile.X;
            tileY.Value = (int)tile.Y;
        }

        public static Building CreateInstanceFromId(string typeId, Vector2 tile)
        {
            var building = new Building(typeId, tile);
            if (TryGetData(typeId, out BuildingData data) && data.IndoorMap != null)
            {
                GameLocation interior = data.IndoorMapType == typeof(Cabin).FullName ? new Cabin("Maps\\" + data.IndoorMap, data.IndoorMap)
                    : new GameLocation("Maps\\" + data.IndoorMap, data.IndoorMap);
                interior.uniqueName.Value = data.IndoorMap + Guid.NewGuid().ToString("N");
                building.SetIndoors(interior);
            }
            return building;
        }

        public static bool TryGetData(string typeId, out BuildingData data) => Data.TryGetValue(typeId ?? "", out data!);
        public BuildingData? GetData() => TryGetData(buildingType.Value!, out BuildingData data) ? data : null;
        public GameLocation? GetIndoors() => indoors.Value;
        public GameLocation? GetParentLocation() => parentLocationName == null ? null : Game1.getLocationFromName(parentLocationName);
        public bool HasIndoorsName(string name) => indoors.Value?.NameOrUniqueName == name;
        public Point getMailboxPosition() => new(tileX.Value + 4, tileY.Value + 2);

        public void SetIndoors(GameLocation interior)
        {
            indoors.Value = interior;
            interior.ParentBuilding = this;
            interior.isStructure.Value = true;
        }

        public virtual bool OnUseHumanDoor(Farmer who) => true;
    }

    public sealed class GreenhouseBuilding : Building
    {
        public GreenhouseBuilding() : base("Greenhouse", Vector2.Zero) { }

        public override bool OnUseHumanDoor(Farmer who)
        {
            if (GetParentLocation() is Farm { greenhouseUnlocked.Value: true }) return true;
            Game1.drawObjectDialogue(Game1.content.LoadString("Strings\\Locations:Farm_GreenhouseRuins"));
            return false;
        }
    }

    public sealed class ShippingBin : Building
    {
        private Farm farm;

        public ShippingBin(Farm farm) : base("Shipping Bin", Vector2.Zero) => this.farm = farm;

        public void shipItem(Item i, Farmer who)
        {
            farm.getShippingBin(who).Add(i);
            farm.lastItemShipped = i;
        }

        /// <summary>Ships the item the local player holds.</summary>
        public bool leftClicked()
        {
            Item? held = Game1.player.ActiveObject;
            if (held == null) return false;
            Game1.player.Items[Game1.player.CurrentToolIndex] = null;
            shipItem(held, Game1.player);
            return true;
        }
    }
}

namespace StardewValley.Locations
{
    public class FarmHouse : GameLocation
    {
        public long OwnerId;
        public FarmHouse() { }
        public FarmHouse(string mapPath, string name) : base(mapPath, name) { }
        /// <summary>
        /// Always (9, 9) in this stub, unlike the game, which finds the bed placed in the house.
        /// </summary>
        public Point GetPlayerBedSpot() => new(9, 9);
    }

    public sealed class Cabin : FarmHouse
    {
        public Cabin() { }
        public Cabin(string mapPath, string name) : base(mapPath, name) { }
    }

    public sealed class CommunityCenter : GameLocation
    {
        public readonly NetArray<bool, NetBool> areasComplete = new(6);
        public readonly NetInt numberOfStarsOnPlaque = new();
        public readonly NetRef<Chest> missedRewardsChest = new(new Chest());
        private int restoreAreaTimer, restoreAreaIndex;
        private bool _isWatchingJunimoGoodbye;

        public CommunityCenter() { }
        public CommunityCenter(string mapPath, string name) : base(mapPath, name) { }

        public NetBundles bundles => Game1.netWorldState.Value.Bundles;
        public NetIntDictionary<bool, NetBool> bundleRewards => Game1.netWorldState.Value.BundleRewards;

        public bool areAllAreasComplete() => areasComplete.All(done => done);

        /// <summary>Completes an area; the restoration plays for three seconds, the last one with the Junimos' goodbye.</summary>
        public void markAreaAsComplete(int area)
        {
            if (areasComplete[area]) return;
            areasComplete[area] = true;
            numberOfStarsOnPlaque.Value++;
            restoreAreaIndex = area;
            restoreAreaTimer = 3000;
            _isWatchingJunimoGoodbye = areAllAreasComplete();
        }

        public Junimo? getJunimoForArea(int whichArea) => characters.OfType<Junimo>().FirstOrDefault(junimo => junimo.whichArea == whichArea);

        public override void UpdateWhenCurrentLocation(GameTime time)
        {
            if (restoreAreaTimer <= 0) return;
            restoreAreaTimer -= (int)time.ElapsedGameTime.TotalMilliseconds;
            if (restoreAreaTimer > 0) return;
            restoreAreaTimer = 0;
            doAreaCompleteReward(restoreAreaIndex);
        }

        private void doAreaCompleteReward(int whichArea)
        {
            string mail = whichArea switch
            {
                0 => "ccPantry", 1 => "ccCraftsRoom", 2 => "ccFishTank", 3 => "ccBoilerRoom", 4 => "ccVault", 5 => "ccBulletin", _ => ""
            };
            if (mail.Length > 0) Game1.MasterPlayer.mailForTomorrow.Add(mail + "%&NL&%");
        }
    }

    public sealed class LibraryMuseum : GameLocation
    {
        public LibraryMuseum() { }
        public LibraryMuseum(string mapPath, string name) : base(mapPath, name) { }

        public NetVector2Dictionary<string, NetString> museumPieces => Game1.netWorldState.Value.MuseumPieces;

        /// <summary>Donation tiles span x 2-29, y 2-11, one piece each.</summary>
        public bool isTileSuitableForMuseumPiece(int x, int y) =>
            x is >= 2 and < 30 && y is >= 2 and < 12 && !museumPieces.ContainsKey(new Vector2(x, y));

        public Vector2 getFreeDonationSpot()
        {
            for (int y = 2; y < 12; y++)
                for (int x = 2; x < 30; x++)
                    if (isTileSuitableForMuseumPiece(x, y)) return new Vector2(x, y);
            return new Vector2(0, 0);
        }

        /// <summary>Runs the reward's trigger action, if the reward has one.</summary>
        public void AddNonItemRewards(Dictionary<string, string> rewardActions, string id, Farmer player)
        {
            if (rewardActions.TryGetValue(id, out string? action) &&
                !TriggerActionManager.TryRunAction(action, out string? error, out Exception? exception))
                Console.Error.WriteLine("Museum reward " + id + " failed: " + error + exception?.Message);
        }
    }

    public sealed class JojaMart : GameLocation
    {
        public JojaMart() { }
        public JojaMart(string mapPath, string name) : base(mapPath, name) { }

        /// <summary>Answer 0 buys the theater for 500,000 gold; it opens the next day.</summary>
        private bool buyMovieTheater(int response)
        {
            if (response != 0 || !Game1.IsMasterGame) return false;
            FarmerTeam team = Game1.player.team;
            if (team.theaterBuildDate.Value >= 0 || Game1.player.Money < 500_000) return false;
            Game1.player.Money -= 500_000;
            team.theaterBuildDate.Value = Utility.TotalDays + 1;
            Game1.MasterPlayer.mailForTomorrow.Add("ccMovieTheater");
            return true;
        }
    }

    public sealed class Town : GameLocation
    {
        /// <summary>Whether the town shows the finished theater.</summary>
        public bool theaterShown;

        public Town() { }
        public Town(string mapPath, string name) : base(mapPath, name) { }

        protected void resetLocalState()
        {
            long built = Game1.player.team.theaterBuildDate.Value;
            theaterShown = built >= 0 && built <= Utility.TotalDays;
        }

        public void ResetForPlayerEntry() => resetLocalState();
    }

    public sealed class BusStop : GameLocation
    {
        public BusStop() { }
        public BusStop(string mapPath, string name) : base(mapPath, name) { }
        public bool busRepaired() => Game1.MasterPlayer.mailReceived.Contains("ccVault");
        public bool minecartsRepaired() => Game1.MasterPlayer.mailReceived.Contains("ccBoilerRoom");
    }

    public sealed class Mountain : GameLocation
    {
        public Mountain() { }
        public Mountain(string mapPath, string name) : base(mapPath, name) { }
        public bool bridgeRepaired() => Game1.MasterPlayer.mailReceived.Contains("ccCraftsRoom");
    }

    public sealed class ManorHouse : GameLocation
    {
        public ManorHouse() { }
        public ManorHouse(string mapPath, string name) : base(mapPath, name) { }

        public void sendMoney(Farmer receiver, int amount)
        {
            amount = Math.Min(amount, Game1.player.Money);
            Game1.player.Money -= amount;
            receiver.Money += amount;
        }
    }
}
