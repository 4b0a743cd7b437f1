/*
 * Each test checks one core rule, either through the example host's console output or directly on
 * a HostSession whose game state it sets by hand. Lidgren's reliable channel is built by
 * reflection, so acknowledgement checks run without a network.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using MultiFarm.Core;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Menus;
using Xunit;
using static MultiFarm.Tests.ExampleHostTests;

namespace MultiFarm.Tests;

/// <summary>Jobs K13-K16.</summary>
public class CoreRulesTests
{
    [Fact]
    public void WinterEventRunsTheSeasonSetupAlsoWhenReturningMidSeason()
    {
        // Date 1 1 10 is Summer 10 of year 1, and winter is queued from that day. After two winter
        // days, the return lands on Summer 10 again and runs a second season setup, even though it
        // is mid-month.
        string output = RunHost("host", "date 1 1 10", "season winter", "newday", "newday", "season normal", "newday");
        Assert.Contains("day: year 1, Winter 1, season setups 1", output);
        Assert.Contains("day: year 1, Winter 2, season setups 1", output);
        Assert.Contains("day: year 1, Summer 10, season setups 2", output);
    }

    [Fact]
    public void ServerAdmitsJoiningFarmersThroughTheCoresCalls()
    {
        // Kim has both mods and gets a cabin despite the cabin block, since Admit builds it inside
        // AllowRegistration. Lee lacks the client mod and is refused.
        string output = RunHost("host", "policy PersonalProgress 1", "policy BlockCabinConstruction 1",
            "connect 4 Kim MultiFarm.Core,MultiFarm.Client", "connect 5 Lee MultiFarm.Core");
        Assert.Matches(@"admitted Kim home=Cabin\w+ farm=MultiFarm_Player_4 progress=True", output);
        Assert.Contains("refused: Missing required mods: MultiFarm.Client", output);
    }

    [Fact]
    public void SaveFarmersKeepTheSharedProgressAndRejoinersGetHeldItemsBack()
    {
        using var session = new HostSession();
        Game1.MasterPlayer.modData[ProgressSnapshot.PolicyKey] = "1";
        // Bundle 0 is half done in the shared progress that the snapshots are made from.
        Game1.netWorldState.Value.Bundles[0] = [true, false];
        // Admit sends nothing, so all three outputs can be no-ops.
        var server = new MultiFarm.Host.ServerStandIn(_ => { }, (_, _, _) => { }, (_, _) => { });
        Farmer alex = Game1.GetPlayer(MultiFarm.Host.HostGame.FarmhandId)!, kim = new() { UniqueMultiplayerID = 4, Name = "Kim" };
        string[] mods = ["MultiFarm.Core", "MultiFarm.Client"];
        Assert.Null(server.Admit(alex, mods));
        Assert.Null(server.Admit(kim, mods));
        // Alex is already a farmhand of the save, so Admit copies the shared progress. Kim is new
        // and gets only the bundle shapes, all unchecked.
        Assert.Equal([true, false], PersonalProgress.Get(alex).Snapshot.Bundles[0]);
        Assert.Equal([false, false], PersonalProgress.Get(kim).Snapshot.Bundles[0]);
        // On the next Admit, Alex already has a snapshot, so Admit takes the recovery branch. That
        // branch returns the two pending items to the inventory and empties the list.
        PersonalProgress.Get(alex).Snapshot.PendingItems.Add(DonationRecovery.Encode(new StardewValley.Object("60", 2)));
        PersonalProgress.Get(alex).Flush(true);
        Assert.Null(server.Admit(alex, mods));
        Assert.Contains(alex.Items, item => item?.QualifiedItemId == "(O)60" && item.Stack == 2);
        Assert.Empty(PersonalProgress.Get(alex).Snapshot.PendingItems);
    }

    [Fact]
    public void CalendarRejectsInconsistentStateAndSkipsWinterOutsideTheEvent()
    {
        // A pending change without the rest of the state is refused.
        Assert.Throws<InvalidDataException>(() => SeasonCycleState.Read("{\"Pending\":\"winter\"}"));
        Assert.Throws<InvalidDataException>(() => SeasonCycleState.Read("{\"Pending\":\"normal\"}"));
        var state = new SeasonCycleState();
        // Season 2 is Fall and 3 is Winter. Outside the event, both Fall 28 and a winter day
        // advance to Spring 1 of the next year.
        Assert.Equal(new CalendarDay(2, 0, 1), state.Advance(new CalendarDay(1, 2, 28)));
        Assert.Equal(new CalendarDay(2, 0, 1), state.Advance(new CalendarDay(1, 3, 5)));
    }

    [Fact]
    public void NameCodesEscapeBracketsAtEveryEntryPoint()
    {
        using var session = new HostSession();
        Farmer alex = session.Join();
        alex.Name = "[Al]";
        // The setter turns the ASCII brackets into fullwidth ones.
        Assert.Equal("［Al］", alex.Name);
        Assert.Equal("［x］", Utility.FilterUserName("[x]"));
        alex.farmName.Value = "[F]";
        // Only the substituted farm name is escaped; the [b] written in the dialogue text stays.
        Assert.Equal("[b] ［F］", Dialogue.ReplacePlayerEnteredStrings("[b] %farm"));
        Game1.content.assets["Strings\\Test:Hi"] = "Hi {0}";
        Assert.Equal("Hi ［y］", Dialogue.FromTranslation(null, "Strings\\Test:Hi", "[y]").dialogueText);
        // Escaping at these entry points does not make the farmer valid; only SanitizeFarmer does.
        Assert.False(NameCodes.ValidFarmer(alex));
        NameCodes.SanitizeFarmer(alex);
        Assert.True(NameCodes.ValidFarmer(alex));
    }

    [Fact]
    public void CabinsAreBlockedUnlessRegistrationIsAllowed()
    {
        using var session = new HostSession();
        Game1.MasterPlayer.modData[CabinConstruction.PolicyKey] = "1";
        Farm farm = Game1.getFarm();
        BuildingData cabin = Building.Data["Cabin"];
        // With the policy on, a cabin is refused both by id and by instance, and no building is
        // handed out. Other buildings, such as the coop, still pass.
        Assert.False(farm.buildStructure("Cabin", cabin, new Vector2(1, 1), Game1.player, out Building? refused));
        Assert.Null(refused);
        Assert.False(farm.buildStructure(Building.CreateInstanceFromId("Cabin", new Vector2(2, 2)), new Vector2(2, 2), Game1.player));
        Assert.True(farm.buildStructure("Coop", new BuildingData(), new Vector2(3, 3), Game1.player, out _));
        using (CabinConstruction.AllowRegistration())
        {
            Assert.True(farm.buildStructure("Cabin", cabin, new Vector2(4, 4), Game1.player, out Building? built));
            Assert.NotNull(built);
            // The allowance covers registration only; the carpenter menu still may not offer a
            // cabin.
            Assert.False(new CarpenterMenu().CanBuild("Cabin", farm));
        }
        // Leaving the using block ends the allowance.
        Assert.False(farm.buildStructure("Cabin", cabin, new Vector2(5, 5), Game1.player, out _));
    }

    [Fact]
    public void OnlyPlausibleAcknowledgementsPass()
    {
        using var session = new HostSession();
        Type channel = Assembly.Load("Lidgren.Network").GetType("Lidgren.Network.NetReliableSenderChannel", true)!;
        // The channel is made without running its constructor, so only the stored-message array
        // set below is in place.
        object sender = RuntimeHelpers.GetUninitializedObject(channel);
        FieldInfo stored = AccessTools.Field(channel, "m_storedMessages");
        var slots = Array.CreateInstance(stored.FieldType.GetElementType()!, 4);
        // The slot is read as a boxed copy, filled and written back with SetValue, so the array
        // holds the filled entry even when the element type is a struct.
        object entry = slots.GetValue(2)!;
        AccessTools.Field(entry.GetType(), "Message").SetValue(entry,
            RuntimeHelpers.GetUninitializedObject(Assembly.Load("Lidgren.Network").GetType("Lidgren.Network.NetOutgoingMessage", true)!));
        AccessTools.Field(entry.GetType(), "SequenceNumber").SetValue(entry, 2);
        slots.SetValue(entry, 2);
        stored.SetValue(sender, slots);
        // The window wraps: it starts at 1020 and 8 numbers (1020..3) are outstanding.
        Assert.True(ReliableAcks.Validate(sender, 2, 1020, 4, 4));
        // Sequence numbers wrap after 1023, so 1024 is out of range. The number 2 is outstanding
        // and its slot holds a message with that number. 5 and 6 lie past the window, and 1 is
        // outstanding but has no stored message. A last argument of 0 refuses even 2.
        Assert.False(ReliableAcks.Validate(sender, 5, 1020, 4, 4));
        Assert.False(ReliableAcks.Validate(sender, 1024, 1020, 4, 4));
        Assert.False(ReliableAcks.Validate(sender, 1, 1020, 4, 4));
        Assert.False(ReliableAcks.Validate(sender, 6, 1020, 4, 4));
        Assert.False(ReliableAcks.Validate(sender, 2, 1020, 4, 0));
    }
}
