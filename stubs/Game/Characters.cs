/*
 * Stand-in of the game's characters, for building and running the mods outside the game:
 * farmers with their mail, flags, inventory and wallet, villagers, animals and the team state.
 * Plain fields and bodies only.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Network;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Network.NetEvents;

namespace StardewValley;

public class ModDataDictionary : NetStringDictionary<string, NetString>;

public sealed class AnimatedSprite(string textureName, int currentFrame, int spriteWidth, int spriteHeight)
{
    public string textureName = textureName;
    public int currentFrame = currentFrame, spriteWidth = spriteWidth, spriteHeight = spriteHeight;
}

public class Character
{
    public readonly NetString name = new();
    private string? shownName;
    public ModDataDictionary modData { get; } = new();
    public Vector2 Position { get; set; }
    public int FacingDirection { get; set; } = 2;
    public GameLocation? currentLocation;

    public string Name { get => name.Value!; set => name.Value = value; }
    public string displayName { get => shownName ?? Name; set => shownName = value; }
    public Point TilePoint => new((int)(Position.X / Game1.tileSize), (int)(Position.Y / Game1.tileSize));
}

public class NPC : Character
{
    public AnimatedSprite? Sprite;
    public Texture2D? Portrait;
    public string DefaultMap = "";
    public bool IsVillager = true;
    /// <summary>The schedule chosen by the last TryLoadSchedule.</summary>
    public string? ScheduleKey;

    public NPC() { }

    public NPC(AnimatedSprite sprite, Vector2 position, string defaultMap, int facingDir, string name, bool datable, Texture2D? portrait)
    {
        Sprite = sprite;
        Position = position;
        DefaultMap = defaultMap;
        FacingDirection = facingDir;
        Name = name;
        Portrait = portrait;
    }

    /// <summary>The bus route runs once the host has restored the vault.</summary>
    public bool TryLoadSchedule()
    {
        // In this stub only an NPC whose DefaultMap is BusStop gets a schedule, picked by the
        // master player's ccVault mail; the game reads each NPC's schedule from its schedule data.
        if (DefaultMap == "BusStop")
        {
            ScheduleKey = Game1.MasterPlayer.mailReceived.Contains("ccVault") ? "bus" : "home";
            return true;
        }
        ScheduleKey = null;
        return false;
    }
}

public sealed class FarmAnimal : Character;

public class Farmer : Character
{
    public long UniqueMultiplayerID;
    public bool isOnline = true;
    public FarmerTeam team = new();
    public readonly NetString homeLocation = new(), farmName = new(), favoriteThing = new();
    public readonly NetBool isCustomized = new(true), hidden = new(), isInBed = new();
    public readonly NetStringHashSet mailReceived = new(), mailForTomorrow = new(), eventsSeen = new();
    public IList<string> mailbox = new List<string>();
    public readonly NetRef<Inventory> personalShippingBin = new(new Inventory());
    public readonly Inventory Items = new();
    public int MaxItems = 36, CurrentToolIndex;
    public int Money;
    public bool CanMove = true, farmerPassesThrough, temporarilyInvincible, UsingTool, passedOut;
    public int temporaryInvincibilityTimer, freezePause;
    public object? controller;
    private bool rustyKey, dwarvish;

    public Farmer()
    {
        for (int i = 0; i < MaxItems; i++) Items.Add(null);
    }

    public Item? ActiveObject => Items[CurrentToolIndex];
    public bool IsMainPlayer => this == Game1.MasterPlayer;
    public bool IsLocalPlayer => this == Game1.player;
    public bool hasRustyKey { get => rustyKey; set => rustyKey = value; }
    public bool canUnderstandDwarves { get => dwarvish; set => dwarvish = value; }

    public bool hasOrWillReceiveMail(string id) =>
        mailReceived.Contains(id) || mailForTomorrow.Contains(id) || mailbox.Contains(id) ||
        mailForTomorrow.Contains(id + "%&NL&%");

    /// <summary>The mailbox beside the main farmhouse.</summary>
    public Point getMailboxPosition() => Game1.getFarm().GetMainMailboxPosition();

    public bool couldInventoryAcceptThisItem(Item item) =>
        Items.Any(slot => slot == null) || Items.Any(slot => slot != null && slot.canStackWith(item) && slot.Stack + item.Stack <= slot.maximumStackSize());

    /// <summary>Stacks onto matching items, then fills empty slots; returns what did not fit, or null.</summary>
    public Item? addItemToInventory(Item item)
    {
        foreach (Item? slot in Items)
        {
            if (slot == null || !slot.canStackWith(item)) continue;
            int moved = Math.Min(item.Stack, slot.maximumStackSize() - slot.Stack);
            slot.Stack += moved;
            item.Stack -= moved;
            if (item.Stack == 0) return null;
        }
        int empty = Items.IndexOf(null);
        if (empty < 0) return item;
        Items[empty] = item;
        return null;
    }
}

public enum MailType { Now, Tomorrow, Received, All }
public enum PlayerActionTarget { Current, Host, All }
public enum SimpleFlagType { EventSeen, MailReceived, CraftingRecipe, CookingRecipe }

public sealed class FarmerTeam
{
    public readonly NetBool useSeparateWallets = new();
    public readonly NetLong theaterBuildDate = new(-1);
    public readonly NetStringHashSet broadcastedMail = new();

    /// <summary>
    /// Both requests run at once against the local player only, while the game sends them through
    /// the team's net events so that the targeted players apply them.
    /// </summary>
    public void RequestSetMail(PlayerActionTarget target, string mailId, MailType mailType, bool add, long? onlyPlayerId = null) =>
        new SetMailRequest(target, mailId, mailType, add, onlyPlayerId).PerformAction(Game1.player);

    public void RequestSetSimpleFlag(SimpleFlagType flag, PlayerActionTarget target, string flagId, bool flagState, long? onlyPlayerId = null) =>
        new SetSimpleFlagRequest(flag, target, flagId, flagState, onlyPlayerId).PerformAction(Game1.player);

    /// <summary>Copies mail broadcast to the team into the local player's received mail.</summary>
    public void AddAnyBroadcastedMail()
    {
        foreach (string mail in Game1.player.team.broadcastedMail)
            Game1.player.mailReceived.Add(mail);
    }
}
