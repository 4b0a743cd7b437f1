/*
 * The example host, the program users start: a stand-in of the game and its mod loader that loads
 * both mods from their folders and plays the game's part on typed commands read from standard
 * input, one a frame, in a real MonoGame window. It prints the mods' log, HUD messages, dialogues,
 * menus and warps. A joined player's messages to MultiFarm.Server reach the server stand-in in
 * this process, and its answers come back as messages from the host peer.
 *
 * Commands: host | join | key <button> | answer <response> | click <x> <y> | newday |
 *           date <year> <season> <day> | message <type> <json> | lobby [<mod,...>] | sleep | state | warp <location> <x> <y> |
 *           partner join|offer <slot> <count> <gold>|accept|cancel | connect <id> <name> <mod,...> | policy <key> <value> |
 *           season winter|normal | visits on|off | admission on|off | spectate <id> <target id>|end|sleep | leave <id> |
 *           passout <id> | challenge <id> | prohibit <mod> | wait <ms> | quit
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MultiFarm.Core;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;

namespace MultiFarm.Host;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        using var game = new HostGame(root);
        game.Run();
    }
}

public sealed class HostGame(string root) : Game1
{
    public const long HostId = 1, FarmhandId = 2, NeighbourId = 3;
    private readonly ConcurrentQueue<string> commands = new();
    private List<LoadedMod> mods = [];
    private readonly Dictionary<string, string> policies = [];
    private ServerStandIn server = null!;
    private SpriteBatch batch = null!;
    private long waitUntil, ticks;
    private object? shownMenu;
    private int shownHud;

    protected override void Initialize()
    {
        base.Initialize();
        server = new ServerStandIn(Deliver, SendNet, Disconnect);
        new Thread(() => { while (Console.ReadLine() is { } line) commands.Enqueue(line); commands.Enqueue("quit"); }) { IsBackground = true }.Start();
    }

    protected override void LoadContent()
    {
        batch = new SpriteBatch(GraphicsDevice);
        staminaRect = fadeToBlackRect = new Texture2D(GraphicsDevice, 1, 1);
        staminaRect.SetData([Color.White]);
        // Text is drawn with a generated font in which every printable ASCII character is the same
        // solid block, unlike the game, which loads its fonts from content files.
        smallFont = dialogueFont = BlockFont(GraphicsDevice);
    }

    /// <summary>A font whose every glyph is a filled 8x14 block, enough to lay out and draw text.</summary>
    private static SpriteFont BlockFont(GraphicsDevice device)
    {
        var texture = new Texture2D(device, 8, 14);
        texture.SetData(Enumerable.Repeat(Color.White, 8 * 14).ToArray());
        var chars = Enumerable.Range(32, 95).Select(code => (char)code).ToList();
        return new SpriteFont(texture, chars.Select(_ => new Rectangle(0, 0, 8, 14)).ToList(),
            chars.Select(_ => new Rectangle(0, 0, 8, 14)).ToList(), chars, 16, 1, chars.Select(_ => new Vector3(0, 8, 1)).ToList(), '?');
    }

    protected override void Update(GameTime gameTime)
    {
        if (locationRequest != null && completeWarp() is { } old)
        {
            Console.WriteLine($"warp: {old.NameOrUniqueName} -> {currentLocation.NameOrUniqueName} ({player.TilePoint.X}, {player.TilePoint.Y})");
            mods.ForEach(mod => mod.Events.Player.RaiseWarped(new(player, old, currentLocation)));
        }
        if (Context.IsWorldReady && activeClickableMenu is TitleMenu)
        {
            Context.IsWorldReady = false;
            mods.ForEach(mod => mod.Events.GameLoop.RaiseReturnedToTitle());
        }
        if (Context.IsWorldReady)
        {
            // Tick events are raised only while a save is loaded, and the tick count only advances
            // then, whereas SMAPI raises UpdateTicked on the title screen as well.
            mods.ForEach(mod => mod.Events.GameLoop.RaiseUpdateTicked());
            if (++ticks % 60 == 0) mods.ForEach(mod => mod.Events.GameLoop.RaiseOneSecondUpdateTicked());
            activeClickableMenu?.update(gameTime);
        }
        if (Environment.TickCount64 >= waitUntil && commands.TryDequeue(out string? command)) Run(command.Trim());
        Report();
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(Color.CornflowerBlue);
        batch.Begin();
        activeClickableMenu?.draw(batch);
        batch.End();
        base.Draw(gameTime);
    }

    private void Run(string command)
    {
        string[] parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        Console.WriteLine("> " + command);
        switch (parts[0])
        {
            case "host": LoadSave(asHost: true); break;
            case "join": LoadSave(asHost: false); break;
            case "key":
                var button = Enum.Parse<SButton>(parts[1], true);
                mods.ForEach(mod => mod.Events.Input.RaiseButtonPressed(button));
                if (button == SButton.Escape) activeClickableMenu?.receiveKeyPress(Microsoft.Xna.Framework.Input.Keys.Escape);
                break;
            case "answer": (activeClickableMenu as DialogueBox)?.answer(parts[1]); break;
            case "click":
                mouse = new Point(int.Parse(parts[1]), int.Parse(parts[2]));
                activeClickableMenu?.receiveLeftClick(mouse.X, mouse.Y);
                break;
            case "newday":
                NewDay(0);
                server.StartDay();
                Console.WriteLine($"day: year {year}, {season} {dayOfMonth}, season setups {seasonSetups}");
                mods.ForEach(mod => mod.Events.GameLoop.RaiseDayStarted());
                break;
            case "date":
                int[] date = command.Split(' ').Skip(1).Select(int.Parse).ToArray();
                (year, season, dayOfMonth) = (date[0], (Season)date[1], date[2]);
                break;
            case "message":
                Deliver(new(Protocol.ServerId, MasterPlayer.UniqueMultiplayerID, parts[1], parts[2], [Protocol.ClientId], [player.UniqueMultiplayerID]));
                break;
            case "warp": warpFarmer(parts[1], int.Parse(parts[2].Split(' ')[0]), int.Parse(parts[2].Split(' ')[1]), 2, false); break;
            case "partner":
                Farmer partner = GetPlayer(NeighbourId)!;
                int[] offer = command.Split(' ').Skip(2).Select(int.Parse).ToArray();
                server.Trade.Receive(partner, new MultiFarm.Client.TradePacket
                {
                    Action = parts[1], Session = server.Trade.SessionOf(partner),
                    Mine = offer.Length == 3 && partner.Items[offer[0]] is { } item
                        ? new() { Slot = offer[0], Count = offer[1], Gold = offer[2], ItemId = item.QualifiedItemId, Quality = item.Quality }
                        : new() { Gold = offer.Length == 3 ? offer[2] : 0 }
                });
                break;
            case "season": Console.WriteLine($"season {parts[1]} queued: {server.QueueSeason(parts[1])}"); break;
            case "policy":
                policies["MultiFarm.Core/" + parts[1]] = parts[2];
                MasterPlayer?.modData["MultiFarm.Core/" + parts[1]] = parts[2];
                break;
            case "connect":
                string[] joining = command.Split(' ');
                var farmer = NewFarmer(long.Parse(joining[1]), joining[2]);
                Console.WriteLine(server.Admit(farmer, joining.Length > 3 ? joining[3].Split(',') : []) is { } refusal
                    ? "refused: " + refusal
                    : $"admitted {farmer.Name} home={farmer.homeLocation.Value} farm={Worlds.Find(farmer.UniqueMultiplayerID)?.Name} " +
                      $"progress={farmer.modData.ContainsKey(ProgressSnapshot.DataKey)}");
                break;
            case "visits": server.VisitsEnabled = parts[1] == "on"; break;
            case "admission": server.Admitting = parts[1] == "on"; break;
            case "lobby":
                activeClickableMenu = new FarmhandMenu(new LidgrenClient("localhost"));
                IEnumerable<string> installed = parts.Length > 1 ? parts[1].Split(',') : mods.Select(mod => mod.Manifest.UniqueID);
                if (server.Admit(player, installed) is { } reason) Disconnect(player.UniqueMultiplayerID, reason);
                break;
            case "spectate": server.Spectate(long.Parse(parts[1]), parts[2]); break;
            case "leave": server.Leave(long.Parse(parts[1])); break;
            case "passout": server.PassOut(long.Parse(parts[1])); break;
            case "challenge": server.Challenge(long.Parse(parts[1])); break;
            case "prohibit": server.Prohibited.Add(parts[1]); break;
            case "sleep": currentLocation.answerDialogueAction("Sleep_Yes", null); break;
            case "state":
                Console.WriteLine($"state: {currentLocation.NameOrUniqueName} ({player.Position.X}, {player.Position.Y}) hidden={player.hidden.Value} " +
                    $"canMove={player.CanMove} passThrough={player.farmerPassesThrough} invincible={player.temporarilyInvincible} " +
                    $"inBed={player.isInBed.Value} farms={string.Join(",", Worlds.All.Select(farm => farm.Name))} money={player.Money} " +
                    $"items={string.Join(",", player.Items.Select((item, slot) => item == null ? null : $"{slot}:{item.QualifiedItemId}x{item.Stack}").OfType<string>())}");
                break;
            case "wait": waitUntil = Environment.TickCount64 + int.Parse(parts[1]); break;
            case "quit": Exit(); break;
            default: Console.WriteLine("unknown command: " + parts[0]); break;
        }
    }

    /// <summary>A message to MultiFarm.Server goes to the server stand-in; one to this player reaches every mod.</summary>
    private void Deliver(ModMessage message)
    {
        if (message.ModIDs?.Contains(Protocol.ServerId) == true)
        {
            Console.WriteLine($"to server: {message.Type} {message.Json}");
            server.Receive(message);
            return;
        }
        if (message.PlayerIDs is { } ids && !ids.Contains(player.UniqueMultiplayerID))
        {
            Console.WriteLine($"to player {string.Join(",", ids)}: {message.Type} {message.Json}");
            return;
        }
        foreach (LoadedMod mod in mods.Where(mod => message.ModIDs?.Contains(mod.Manifest.UniqueID) != false))
            mod.Events.Multiplayer.RaiseModMessageReceived(message);
    }

    private StardewValley.Network.Client? Connection => (activeClickableMenu as FarmhandMenu)?.client ?? client;

    /// <summary>A raw message from the host peer; this player's answers of the same type go back to the server stand-in.</summary>
    private void SendNet(long id, byte type, string text)
    {
        if (id != player.UniqueMultiplayerID || Connection is not { } connection) return;
        var data = new MemoryStream();
        new BinaryWriter(data).Write(text);
        int sent = connection.Sent.Count;
        connection.receiveMessage(new IncomingMessage(type, HostId, data.ToArray()));
        foreach (OutgoingMessage reply in connection.Sent.Skip(sent).Where(reply => reply.MessageType == type))
        {
            Console.WriteLine($"sent: {reply.MessageType} {string.Join(" ", reply.Data)}");
            Console.WriteLine($"credential of player {id}: {(server.ReceiveCredential(id, (string)reply.Data[0]) ? "accepted" : "refused")}");
        }
    }

    /// <summary>The host closes a player's connection with a reason.</summary>
    private void Disconnect(long id, string reason)
    {
        Console.WriteLine($"disconnect player {id}: {reason}");
        if (id != player.UniqueMultiplayerID) return;
        (Connection as LidgrenClient)?.clientRemotelyDisconnected(reason);
        if (activeClickableMenu is FarmhandMenu lobby) Console.WriteLine("lobby status: " + lobby.StatusText);
    }

    /// <summary>The mods load with the first save; on the host the server mod is loaded too.</summary>
    private void LoadSave(bool asHost)
    {
        // Unlike SMAPI, which creates every mod and calls Entry at game launch, the mods are
        // loaded here on the first host or join, and the same instances serve any later save;
        // whether the server mod's ID counts as loaded is settled by that first call.
        if (mods.Count == 0)
            mods = ModLoader.Load([ModFolder(root, "001_MultiFarmCore"), ModFolder(root, "002_MultiFarmClient")], asHost ? [Protocol.ServerId] : [], Deliver);
        BuildWorld(asHost);
        foreach (var policy in policies) MasterPlayer.modData[policy.Key] = policy.Value;
        if (!asHost) server.Admit(player, mods.Select(mod => mod.Manifest.UniqueID));
        shownHud = 0;
        MultiplayerHelper.Peers.Clear();
        var serverMod = new MultiplayerPeerMod(Protocol.ServerId, new SemanticVersion("0.1.16"));
        MultiplayerHelper.Peers[HostId] = new MultiplayerPeer(HostId, true, asHost ? [] : [serverMod]);
        Context.IsWorldReady = true;
        if (!asHost) mods.ForEach(mod => mod.Events.Multiplayer.RaisePeerContextReceived(MultiplayerHelper.Peers[HostId]));
        mods.ForEach(mod => mod.Events.GameLoop.RaiseSaveLoaded());
        mods.ForEach(mod => mod.Events.GameLoop.RaiseDayStarted());
        Console.WriteLine($"loaded as {(asHost ? "host" : "joined player")} {player.Name} at {currentLocation.NameOrUniqueName}");
    }

    /// <summary>A mod's built folder: the one under the project's bin that holds its manifest.</summary>
    public static string ModFolder(string root, string project) =>
        Directory.GetFiles(Path.Combine(root, project, "bin"), "manifest.json", SearchOption.AllDirectories).Select(Path.GetDirectoryName).First()!;

    /// <summary>The example save: the host's farm and town, and two farmhands with a personal farm and cabin each.</summary>
    public static void BuildWorld(bool asHost)
    {
        Farmer host = NewFarmer(HostId, "Host"), farmhand = NewFarmer(FarmhandId, "Alex"), neighbour = NewFarmer(NeighbourId, "Sam");
        host.homeLocation.Value = "FarmHouse";
        locations.Clear();
        netWorldState.Value.farmhandData.Clear();
        netWorldState.Value.Bundles.Clear();
        netWorldState.Value.LostBooksFound = 0;
        hudMessages.Clear();
        activeClickableMenu = null;
        locationRequest = null;
        var farm = new Farm("Maps/Farm", "Farm");
        locations.Add(farm);
        farm.AddDefaultBuildings();
        foreach (GameLocation location in new GameLocation[] { new FarmHouse("Maps/FarmHouse", "FarmHouse"), new Town("Maps/Town", "Town"),
            new BusStop("Maps/BusStop", "BusStop"), new Mountain("Maps/Mountain", "Mountain"), new ManorHouse("Maps/ManorHouse", "ManorHouse"),
            new CommunityCenter("Maps/CommunityCenter_Ruins", "CommunityCenter"), new LibraryMuseum("Maps/ArchaeologyHouse", "ArchaeologyHouse"),
            new JojaMart("Maps/JojaMart", "JojaMart") })
            locations.Add(location);
        foreach (Farmer farmer in new[] { farmhand, neighbour })
        {
            netWorldState.Value.farmhandData[farmer.UniqueMultiplayerID] = farmer;
            Farm personal = Worlds.Create(farmer.UniqueMultiplayerID);
            locations.Add(personal);
            Building cabin = Building.CreateInstanceFromId("Cabin", new Vector2(10, 5));
            ((Cabin)cabin.GetIndoors()!).OwnerId = farmer.UniqueMultiplayerID;
            personal.buildStructure(cabin, new Vector2(10, 5), farmer, true);
            farmer.homeLocation.Value = cabin.GetIndoors()!.NameOrUniqueName;
        }
        (neighbour.currentLocation, neighbour.Position) = (getLocationFromName("Town"), new Vector2(640, 704));
        farmhand.Items[0] = new StardewValley.Object("24", 5);
        farmhand.Items[1] = new StardewValley.Object("24", 1) { questItem = { Value = true } };
        neighbour.Items[0] = new StardewValley.Object("60", 2);
        flushLocationLookup();
        (year, season, dayOfMonth, timeOfDay) = (1, Season.Spring, 5, 900);
        (player, serverHost, isClient) = asHost ? (host, null, false) : (farmhand, host, true);
        client = asHost ? null : new LidgrenClient("localhost");
        currentLocation = player.currentLocation = farm;
        player.Position = new Vector2(64 * 64, 15 * 64);
    }

    private static Farmer NewFarmer(long id, string name) => new() { UniqueMultiplayerID = id, Name = name, Money = 500 };

    /// <summary>Prints new HUD messages and the menu when it changes.</summary>
    private void Report()
    {
        foreach (HUDMessage message in hudMessages.Skip(shownHud)) Console.WriteLine($"hud: {message.message}");
        shownHud = hudMessages.Count;
        if (ReferenceEquals(shownMenu, activeClickableMenu)) return;
        shownMenu = activeClickableMenu;
        Console.WriteLine(activeClickableMenu switch
        {
            null => "menu: closed",
            DialogueBox box => $"dialogue: {box.text}" + string.Concat(box.responses.Select(r => $"\n  [{r.responseKey}] {r.responseText}")),
            TitleMenu => "menu: TitleMenu" + (TitleMenu.subMenu is DialogueBox title ? "\ndialogue: " + title.text : ""),
            _ => "menu: " + activeClickableMenu.GetType().Name
        });
    }
}
