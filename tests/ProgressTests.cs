/*
 * Covers personal progress. The policy key is set on the master player and Alex is admitted
 * through ServerStandIn, and world state, community center and museum rooms, mail, the theater,
 * lost books, bundle items, greenhouse doors and transit checks then answer per player. Tests that
 * need host-side state arranged first call Admit with join false and call Join later. Values are
 * read through the acting farmer, and PersonalProgress.UseActor switches that actor for a using
 * scope.
 */
using Microsoft.Xna.Framework;
using MultiFarm.Core;
using MultiFarm.Host;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Internal;
using StardewValley.Locations;
using StardewValley.Menus;
using Xunit;

namespace MultiFarm.Tests;

/// <summary>Jobs K5-K12, with personal progress switched on and Alex admitted by the server stand-in.</summary>
public class ProgressTests
{
    /// <summary>
    /// Sets the policy, then expects ServerStandIn.Admit to return null, meaning it accepts the
    /// farmhand with both mod IDs; the three callbacks ignore anything it reports.
    /// </summary>
    private static Farmer Admit(HostSession session, bool join = true)
    {
        Game1.MasterPlayer.modData[ProgressSnapshot.PolicyKey] = "1";
        Farmer alex = Game1.GetPlayer(HostGame.FarmhandId)!;
        Assert.Null(new ServerStandIn(_ => { }, (_, _, _) => { }, (_, _) => { }).Admit(alex, ["MultiFarm.Core", "MultiFarm.Client"]));
        return join ? session.Join() : alex;
    }

    [Fact]
    public void WorldStateAnswersFromTheActingFarmerAndFlushesToModData()
    {
        using var session = new HostSession();
        // The host's value of 3 is set before admission. After Alex is admitted, writing 25 reads
        // back as 21, not 25, because the value now comes from Alex's own progress.
        Game1.netWorldState.Value.LostBooksFound = 3;
        Farmer alex = Admit(session);
        Game1.netWorldState.Value.LostBooksFound = 25;
        Assert.Equal(21, Game1.netWorldState.Value.LostBooksFound);
        // Flush stores Alex's progress as a snapshot in his modData, and Parse only accepts that
        // snapshot for the owner it names.
        PersonalProgress.Flush(alex);
        Assert.Equal(21, ProgressSnapshot.Parse(alex.modData[ProgressSnapshot.DataKey], HostGame.FarmhandId).LostBooks);
        // Making the master player the actor inside the using block brings back the host's own 3.
        using (PersonalProgress.UseActor(Game1.MasterPlayer)) Assert.Equal(3, Game1.netWorldState.Value.LostBooksFound);
        // Parse also throws InvalidDataException for truncated JSON and for a document that holds
        // only Version, OwnerUid and Stars.
        Assert.Throws<InvalidDataException>(() => ProgressSnapshot.Parse(alex.modData[ProgressSnapshot.DataKey], HostGame.NeighbourId));
        Assert.Throws<InvalidDataException>(() => ProgressSnapshot.Parse("{\"Version\":1,", HostGame.FarmhandId));
        Assert.Throws<InvalidDataException>(() => ProgressSnapshot.Parse("{\"Version\":1,\"OwnerUid\":\"2\",\"Stars\":7}", HostGame.FarmhandId));
    }

    [Fact]
    public void EachPlayerGetsPrivateRoomsThatASaveRestoresByUniqueName()
    {
        using var session = new HostSession();
        Admit(session, join: false);
        // The saved copy has the uniqueName MultiFarm_Progress_CC_2 while its Name stays
        // CommunityCenter. Loading must route it to ProgressLocations and leave the shared room
        // without the saved marker.
        var saved = new CommunityCenter("Maps\\CommunityCenter_Ruins", "CommunityCenter") { uniqueName = { Value = "MultiFarm_Progress_CC_2" } };
        saved.modData["saved"] = "1";
        SaveGame.loadDataToLocations([saved]);
        Assert.Equal("1", ProgressLocations.Find("MultiFarm_Progress_CC_2")!.modData["saved"]);
        Assert.False(Game1.getLocationFromName("CommunityCenter").modData.ContainsKey("saved"));
        session.Join();
        // After Join, looking up CommunityCenter resolves to Alex's private room, and a warp to
        // ArchaeologyHouse is redirected to his museum room, which exists by then.
        Assert.Equal("MultiFarm_Progress_CC_2", Game1.getLocationFromName("CommunityCenter").NameOrUniqueName);
        Game1.warpFarmer("ArchaeologyHouse", 5, 5, 0, false);
        Assert.Equal("MultiFarm_Progress_Museum_2", Game1.locationRequest!.Name);
        Assert.NotNull(ProgressLocations.Find("MultiFarm_Progress_Museum_2"));
    }

    [Fact]
    public void RoomRewardsMailAndTheaterFollowTheRoomOwner()
    {
        using var session = new HostSession();
        Farmer alex = Admit(session, join: false);
        // Pantry mail is requested for the host before Alex joins; once Alex is the local player,
        // the master player's list does not contain it.
        Game1.MasterPlayer.team.RequestSetMail(PlayerActionTarget.Current, "ccPantry", MailType.Received, true);
        session.Join();
        Assert.DoesNotContain("ccPantry", Game1.MasterPlayer.mailReceived);
        var center = (CommunityCenter)Game1.getLocationFromName("CommunityCenter");
        // Completing area 0 and ticking the room with three seconds of elapsed time queues the
        // reward mail for tomorrow on Alex only.
        center.markAreaAsComplete(0);
        center.UpdateWhenCurrentLocation(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(3)));
        Assert.Contains("ccPantry%&NL&%", alex.mailForTomorrow);
        Assert.DoesNotContain("ccPantry%&NL&%", Game1.MasterPlayer.mailForTomorrow);
        alex.Money = 500_000;
        var joja = Game1.getLocationFromName("JojaMart");
        // buyMovieTheater is non-public, so it is invoked through reflection with argument 0. With
        // 500,000 gold it succeeds and records the build date in Alex's progress, while the team
        // value stays -1.
        Assert.True((bool)typeof(JojaMart).GetMethod("buyMovieTheater", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(joja, [0])!);
        Assert.Contains("ccMovieTheater", alex.mailForTomorrow);
        Assert.True(PersonalProgress.Get(alex).TheaterBuildDate.Value > 0);
        Assert.Equal(-1, Game1.MasterPlayer.team.theaterBuildDate.Value);
        var town = Game1.getLocationFromName("Town");
        // Theater_Entrance is refused until Alex's own mailReceived holds ccMovieTheater.
        Assert.False(town.performAction(["Theater_Entrance"], alex, new(0, 0)));
        alex.mailReceived.Add("ccMovieTheater");
        Assert.True(town.performAction(["Theater_Entrance"], alex, new(0, 0)));
    }

    [Fact]
    public void MuseumFlagAndLostBooksArePerPlayer()
    {
        using var session = new HostSession();
        Farmer alex = Admit(session, join: false);
        PersonalProgress.Get(alex).Books.Value = 21;
        // With Alex's book count set to 21, the lost-book query returns the fallback item it was
        // given, (O)60.
        var found = ItemQueryResolver.DefaultResolvers.LOST_BOOK_OR_ITEM("", "(O)60", new ItemQueryContext(null, alex, new Random()), false, [], (_, _) => { });
        Assert.Equal("(O)60", found.Single().Item.QualifiedItemId);
        session.Join();
        // An EventSeen flag aimed at the host lands only in Alex's eventsSeen.
        Game1.player.team.RequestSetSimpleFlag(SimpleFlagType.EventSeen, PlayerActionTarget.Host, "295672", true);
        Assert.Contains("295672", alex.eventsSeen);
        Assert.DoesNotContain("295672", Game1.MasterPlayer.eventsSeen);
        // Alex's farm reports the event entry with the /H suffix dropped from its key and
        // broadcastEvent/ removed from its script. The neighbour's farm reports no events at all.
        Game1.content.assets["Data\\Events\\Farm"] = new Dictionary<string, string> { ["66/e 295672/H"] = "music/broadcastEvent/end", ["7/H"] = "x" };
        Assert.True(Worlds.Find(HostGame.FarmhandId)!.TryGetLocationEvents(out _, out var events));
        Assert.Equal("music/end", events["66/e 295672"]);
        Assert.False(Worlds.Find(HostGame.NeighbourId)!.TryGetLocationEvents(out _, out _));
        // The injected event asset is removed so later tests see content without it.
        Game1.content.assets.Remove("Data\\Events\\Farm");
    }

    [Fact]
    public void ItemsHeldInABundleMenuComeBackOnCloseOrStayUnclaimed()
    {
        using var session = new HostSession();
        Farmer alex = Admit(session);
        var menu = new JunimoNoteMenu(true);
        Game1.activeClickableMenu = menu;
        // The click at (100, 500) puts an item into heldItem, and the same item is recorded as
        // pending in Alex's snapshot.
        menu.receiveLeftClick(100, 500);
        Assert.NotNull(menu.heldItem);
        Assert.Single(PersonalProgress.Get(alex).Snapshot.PendingItems);
        // Filling every inventory slot leaves the held item nowhere to go on emergencyShutDown, so
        // it becomes unclaimed.
        for (int slot = 0; slot < alex.Items.Count; slot++) alex.Items[slot] = new StardewValley.Object("388", 1);
        menu.emergencyShutDown();
        Assert.Single(PersonalProgress.Get(alex).Snapshot.UnclaimedItems);
        // Freeing slot 5 lets DonationRecovery.Recover put the item back there and empty the
        // unclaimed list.
        alex.Items[5] = null;
        DonationRecovery.Recover(alex);
        Assert.Equal("(O)24", alex.Items[5]!.QualifiedItemId);
        Assert.Empty(PersonalProgress.Get(alex).Snapshot.UnclaimedItems);
    }

    [Fact]
    public void FinaleRunsInTheClientsOwnRoom()
    {
        using var session = new HostSession();
        Farmer alex = Admit(session);
        var center = (CommunityCenter)Game1.getLocationFromName("CommunityCenter");
        // A Junimo with whichArea 5 is added to the room. Completing all six areas with three
        // seconds of elapsed time plays its finale and gives Alex ccIsComplete.
        var junimo = new Junimo { whichArea = 5 };
        center.characters.Add(junimo);
        Game1.currentLocation = center;
        for (int area = 0; area < 6; area++) center.markAreaAsComplete(area);
        center.UpdateWhenCurrentLocation(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(3)));
        Assert.True(junimo.playedFinale);
        Assert.Contains("ccIsComplete", alex.mailReceived);
    }

    [Fact]
    public void PersonalGreenhouseOpensOnlyForItsOwnerOnceUnlocked()
    {
        using var session = new HostSession();
        // Kim, ID 4, is admitted as a second farmhand, so farm 4 gets its own greenhouse with the
        // interior named by PersonalGreenhouse.InteriorName(4).
        Farmer alex = Admit(session, join: false), kim = new() { UniqueMultiplayerID = 4, Name = "Kim" };
        var server = new ServerStandIn(_ => { }, (_, _, _) => { }, (_, _) => { });
        Assert.Null(server.Admit(kim, ["MultiFarm.Core", "MultiFarm.Client"]));
        Farm farm = Worlds.Find(4)!;
        var greenhouse = farm.buildings.OfType<GreenhouseBuilding>().Single();
        Assert.Equal(PersonalGreenhouse.InteriorName(4), greenhouse.GetIndoors()!.NameOrUniqueName);
        // The host's pantry mail plus a new day keep the door shut for Kim. It opens only after
        // Kim has ccPantry and StartDay runs again, and it stays shut for Alex.
        Game1.MasterPlayer.mailReceived.Add("ccPantry");
        farm.resetSharedState();
        server.StartDay();
        Assert.False(greenhouse.OnUseHumanDoor(kim));
        kim.mailReceived.Add("ccPantry");
        server.StartDay();
        Assert.True(greenhouse.OnUseHumanDoor(kim));
        Assert.False(greenhouse.OnUseHumanDoor(alex));
    }

    [Fact]
    public void TransitAnswersFromTheFarmhandsMailAndTheDriverCountsAnyVault()
    {
        using var session = new HostSession();
        Game1.MasterPlayer.modData[ProgressSnapshot.PolicyKey] = "1";
        // The driver starts on the home schedule, and once another player, here the neighbour, has
        // ccVault, her schedule key becomes bus.
        var driver = new NPC(null!, Vector2.Zero, "BusStop", 0, "Pam", false, null);
        Assert.True(driver.TryLoadSchedule());
        Assert.Equal("home", driver.ScheduleKey);
        Game1.GetPlayer(HostGame.NeighbourId)!.mailReceived.Add("ccVault");
        driver.TryLoadSchedule();
        Assert.Equal("bus", driver.ScheduleKey);
        Farmer alex = Admit(session);
        var busStop = (BusStop)Game1.getLocationFromName("BusStop");
        // busRepaired instead follows Alex's own mail, and afterwards the PLAYER_HAS_MAIL Host
        // query succeeds as well.
        Assert.False(busStop.busRepaired());
        alex.mailReceived.Add("ccVault");
        Assert.True(busStop.busRepaired());
        Assert.True(GameStateQuery.CheckConditions("PLAYER_HAS_MAIL Host ccVault Received"));
    }

    [Fact]
    public void JoinedPlayerInTheExampleHostWarpsToTheirOwnCommunityCenter()
    {
        // Setting the policy through the host script makes the warp to CommunityCenter arrive in
        // Alex's room, MultiFarm_Progress_CC_2.
        string output = ExampleHostTests.RunHost("policy PersonalProgress 1", "join", "wait 1500", "warp CommunityCenter 5 5", "wait 300");
        Assert.Contains("-> MultiFarm_Progress_CC_2 (5, 5)", output);
    }
}
