/*
 * Stand-in of the companion server mod MultiFarm.Server, which runs on the host player and is not
 * part of this repository. It answers the joined players' Request.v1 messages through the core's
 * own calls, computing every reply from the request and the world, and runs the town trade. On the
 * example host's commands it puts a farmer into spectator mode, tells the others when a farmer
 * leaves, counts 2 AM pass-outs, challenges a player for the private lobby and refuses or drops
 * players with the restriction reasons the client knows.
 */
using System.Text.Json;
using MultiFarm.Client;
using MultiFarm.Core;
using StardewModdingAPI;
using StardewValley;

namespace MultiFarm.Host;

public sealed class ServerStandIn
{
    private readonly Action<ModMessage> send;
    private readonly Action<long, byte, string> sendNet;
    private readonly Action<long, string> disconnect;
    private readonly string serverId = Guid.NewGuid().ToString("N");
    private readonly Dictionary<long, string> credentials = [];
    private readonly Dictionary<long, int> strikes = [];
    private readonly Dictionary<long, DateTimeOffset> sleepBlocks = [];
    private readonly Dictionary<long, SpectatorState> returns = [];

    public ServerStandIn(Action<ModMessage> send, Action<long, byte, string> sendNet, Action<long, string> disconnect)
    {
        (this.send, this.sendNet, this.disconnect) = (send, sendNet, disconnect);
        Trade = new TradeStandIn((player, packet) => Reply(player, TradePacket.Type, packet));
        Game1.nightDateChange = AdvanceCalendar;
    }

    private static CalendarDay Today => new(Game1.year, (int)Game1.season, Game1.dayOfMonth);

    private static SeasonCycleState Seasons => Game1.MasterPlayer.modData.TryGetValue(SeasonCycleState.Key, out string? json)
        ? SeasonCycleState.Read(json) : new SeasonCycleState();

    /// <summary>Queues the winter event ("winter") or the return to the normal calendar; false when nothing changed.</summary>
    public bool QueueSeason(string mode)
    {
        SeasonCycleState state = Seasons;
        bool queued = mode == "winter" ? state.QueueWinter(Today) : state.QueueNormal();
        Game1.MasterPlayer.modData[SeasonCycleState.Key] = state.Serialize();
        return queued;
    }

    /// <summary>At night the season policy, once set, decides the next date.</summary>
    private bool AdvanceCalendar()
    {
        if (!Game1.MasterPlayer.modData.ContainsKey(SeasonCycleState.Key)) return false;
        SeasonCycleState state = Seasons;
        CalendarDay next = state.Advance(Today);
        (Game1.year, Game1.season, Game1.dayOfMonth) = (next.Year, (Season)next.Season, next.Day);
        Game1.MasterPlayer.modData[SeasonCycleState.Key] = state.Serialize();
        return true;
    }

    /// <summary>A new day: a personal farm's greenhouse is unlocked once its owner has finished the pantry.</summary>
    public void StartDay()
    {
        foreach (Farm farm in Worlds.All)
            if (Protocol.TryOwner(farm.Name, out long owner) && Game1.GetPlayer(owner)?.mailReceived.Contains("ccPantry") == true)
                farm.greenhouseUnlocked.Value = true;
    }

    public TradeStandIn Trade { get; }
    public bool VisitsEnabled { get; set; } = true;
    /// <summary>While false, joined players wait for admission and every request is answered so.</summary>
    public bool Admitting { get; set; } = true;
    /// <summary>Mods a joining farmer may not have installed.</summary>
    public HashSet<string> Prohibited { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Has a farmer watch another one ("<id>"), or ends it ("end", or "sleep" to end in bed).</summary>
    public void Spectate(long viewer, string target)
    {
        Farmer farmer = Game1.GetPlayer(viewer)!;
        SpectatorState state;
        if (long.TryParse(target, out long id) && Game1.GetPlayer(id) is { } watched)
        {
            if (!returns.ContainsKey(viewer))
                returns[viewer] = new() { Location = farmer.currentLocation.NameOrUniqueName, X = farmer.Position.X, Y = farmer.Position.Y };
            state = new()
            {
                Active = true, Enabled = true, ReturnHidden = farmer.hidden.Value, TargetId = id, TargetName = watched.Name,
                Location = watched.currentLocation.NameOrUniqueName, IsStructure = watched.currentLocation.isStructure.Value,
                X = watched.Position.X, Y = watched.Position.Y
            };
            farmer.modData[Protocol.SpectatorKey] = "1";
        }
        else if (returns.Remove(viewer, out state!))
        {
            state.AutoSleep = target == "sleep";
            farmer.modData.Remove(Protocol.SpectatorKey);
        }
        else return;
        Reply(viewer, Protocol.SpectatorType, state);
    }

    /// <summary>A farmer left: every other online farmhand is told that the farm is dormant.</summary>
    public void Leave(long owner)
    {
        Game1.GetPlayer(owner)!.isOnline = false;
        if (Worlds.Find(owner) is not { } farm) return;
        foreach (Farmer other in Game1.getOnlineFarmers().Where(other => !other.IsMainPlayer && other.UniqueMultiplayerID != owner))
            Reply(other.UniqueMultiplayerID, Protocol.DormantFarmType, farm.Name);
    }

    /// <summary>A farmer passed out at 2 AM: a strike, and the third one blocks them for an hour and drops them.</summary>
    public void PassOut(long id)
    {
        var notice = new SleepNotice { Strikes = strikes[id] = strikes.GetValueOrDefault(id) + 1 };
        if (notice.Strikes >= 3)
            notice.BlockedUntilUtc = sleepBlocks[id] = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
        Reply(id, Protocol.SleepNoticeType, notice);
        if (notice.BlockedUntilUtc is { } until) disconnect(id, Protocol.SleepDisconnectPrefix + until.ToUnixTimeSeconds());
    }

    /// <summary>Sends the private-lobby challenge naming this server.</summary>
    public void Challenge(long id) =>
        sendNet(id, 252, JsonSerializer.Serialize(new { Version = 1, ServerId = serverId }));

    /// <summary>The answer to the challenge: the first credential of a player is kept, later ones must match it.</summary>
    public bool ReceiveCredential(long id, string json)
    {
        string credential = JsonDocument.Parse(json).RootElement.GetProperty("Credential").GetString()!;
        if (credentials.TryAdd(id, credential) || credentials[id] == credential) return true;
        disconnect(id, "Private lobby credential does not match.");
        return false;
    }

    /// <summary>Handles a message addressed to MultiFarm.Server; other types are left alone.</summary>
    public void Receive(ModMessage message)
    {
        if (message.Type == TradePacket.Type && Game1.GetPlayer(message.FromPlayerID) is { } trader)
            Trade.Receive(trader, JsonSerializer.Deserialize<TradePacket>(message.Json, MultiplayerHelper.Json)!);
        if (message.Type != Protocol.RequestType) return;
        var request = JsonSerializer.Deserialize<FarmRequest>(message.Json, MultiplayerHelper.Json)!;
        Reply(message.FromPlayerID, Protocol.ReplyType, Answer(request, message.FromPlayerID));
    }

    public void Reply<T>(long playerId, string type, T body) =>
        send(new(Protocol.ServerId, Game1.MasterPlayer.UniqueMultiplayerID, type,
            JsonSerializer.Serialize(body, MultiplayerHelper.Json), [Protocol.ClientId], [playerId]));

    public FarmReply Answer(FarmRequest request, long from)
    {
        var reply = new FarmReply { RequestId = request.RequestId };
        if (RequestRules.Validate(request, VisitsEnabled) is { } error) { reply.Error = error; return reply; }
        if (!Admitting) { reply.AdmissionPending = true; return reply; }
        Farm? farm = request.Kind switch
        {
            TravelKind.OwnFarm or TravelKind.Home => Worlds.Find(from) ?? Register(Worlds.Create(from)),
            TravelKind.Visit => Worlds.Find(request.TargetOwner),
            _ => null
        };
        switch (request.Kind)
        {
            case TravelKind.Catalog:
                reply.Farms = Worlds.All.Select(Describe).ToList();
                break;
            case TravelKind.Town:
                (reply.Destination, reply.X, reply.Y) = ("Town", 54, 68);
                break;
            case TravelKind.Home when Worlds.House(farm!)?.GetIndoors() is { } home:
                (reply.Destination, reply.X, reply.Y, reply.IsStructure) = (home.NameOrUniqueName, 3, 11, true);
                break;
            case TravelKind.Visit when farm == null:
                reply.Error = "That farm does not exist.";
                return reply;
            default:
                var arrival = Worlds.Arrival(farm!);
                (reply.Destination, reply.X, reply.Y) = (farm!.Name, arrival.X, arrival.Y);
                break;
        }
        reply.Success = true;
        return reply;
    }

    /// <summary>
    /// A farmer joining: refused when a required mod is missing, a prohibited one is installed or sleep
    /// is blocked; otherwise typed names are escaped, the first progress snapshot is made from the
    /// shared one (later joins get held items back), and a farmer without a farm gets one with a
    /// cabin, past the cabin block, and a greenhouse.
    /// </summary>
    public string? Admit(Farmer farmer, IEnumerable<string> modIds)
    {
        long id = farmer.UniqueMultiplayerID;
        if (ClientRequirements.Missing(modIds) is { Length: > 0 } missing) return "Missing required mods: " + string.Join(", ", missing);
        if (modIds.FirstOrDefault(Prohibited.Contains) is { } prohibited) return Protocol.ModDisconnectPrefix + prohibited;
        if (sleepBlocks.TryGetValue(id, out var until) && until > DateTimeOffset.UtcNow) return Protocol.SleepDisconnectPrefix + until.ToUnixTimeSeconds();
        if (!NameCodes.ValidFarmer(farmer)) NameCodes.SanitizeFarmer(farmer);
        bool known = Game1.netWorldState.Value.farmhandData.ContainsKey(id);
        Game1.netWorldState.Value.farmhandData[id] = farmer;
        if (PersonalProgress.Enabled && !farmer.modData.ContainsKey(ProgressSnapshot.DataKey))
        {
            // A farmer of the save keeps the shared progress played so far; a new one starts with the bundle shapes only.
            ProgressSnapshot shared = PersonalProgress.SharedBaseline(id);
            farmer.modData[ProgressSnapshot.DataKey] = (known ? shared.CopyFor(id) : shared.FreshFor(id)).Serialize(id);
        }
        else if (PersonalProgress.Enabled)
            DonationRecovery.Recover(farmer);
        if (Worlds.Find(id) is null)
        {
            Farm farm = Register(Worlds.Create(id));
            using (CabinConstruction.AllowRegistration())
                if (farm.buildStructure("Cabin", StardewValley.Buildings.Building.Data["Cabin"], new(10, 5), farmer, out var cabin) && cabin!.GetIndoors() is StardewValley.Locations.Cabin home)
                    (home.OwnerId, farmer.homeLocation.Value) = (id, home.NameOrUniqueName);
            var greenhouse = new StardewValley.Buildings.GreenhouseBuilding();
            greenhouse.SetIndoors(new GameLocation("Maps\\Greenhouse", "Greenhouse") { uniqueName = { Value = PersonalGreenhouse.InteriorName(id) } });
            farm.buildStructure(greenhouse, new(25, 10), farmer, true);
        }
        return null;
    }

    private static Farm Register(Farm farm)
    {
        farm.reloadMap();
        Game1.locations.Add(farm);
        Game1.flushLocationLookup();
        return farm;
    }

    private static FarmInfo Describe(Farm farm)
    {
        Protocol.TryOwner(farm.Name, out long owner);
        Farmer? farmer = Game1.GetPlayer(owner);
        return new FarmInfo
        {
            OwnerId = owner, OwnerName = farmer?.Name ?? "", FarmName = farm.Name, Online = farmer?.isOnline == true,
            HomeName = Worlds.House(farm)?.GetIndoors()?.NameOrUniqueName ?? ""
        };
    }
}
