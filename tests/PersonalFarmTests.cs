/*
 * Exercises the core's patches inside an in-process HostSession, using per-player farms named by
 * Protocol.FarmName. The tests cover saved farms coming back from a load, farms arriving by sync,
 * and Farm warps being redirected to the joined player's own farm. They also cover mail marker and
 * mailbox lookups, shipping and money transfers with separate wallets, and the layout guard in the
 * MailMarker transpiler. Each test disposes its session before the next one starts.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using MultiFarm.Core;
using MultiFarm.Host;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Network;
using Xunit;

namespace MultiFarm.Tests;

/// <summary>Jobs K2-K4 through the core's patches on the stand-in game.</summary>
public class PersonalFarmTests
{
    [Fact]
    public void SavedPersonalFarmsComeBackWithoutDefaultBuildings()
    {
        using var session = new HostSession();
        // The saved farm has a non-default map and exactly one building, so the test can tell
        // whether the loaded farm keeps them.
        var saved = new Farm("Maps/Farm_Combat", Protocol.FarmName(4));
        saved.buildings.Add(new Building("Coop", new Vector2(3, 3)));
        SaveGame.loadDataToLocations([saved]);
        Farm restored = Worlds.Find(4)!;
        // loadDataToLocations registers a different Farm instance for owner 4, and that instance
        // carries the saved map and the single Coop.
        Assert.NotSame(saved, restored);
        Assert.Equal("Maps/Farm_Combat", restored.loadedMap);
        Assert.Equal("Coop", Assert.Single(restored.buildings).buildingType.Value);
        // Calling AddDefaultBuildings afterwards still leaves one building, so the restored
        // personal farm does not gain the usual defaults.
        restored.AddDefaultBuildings();
        Assert.Single(restored.buildings);
    }

    [Fact]
    public void IncomingPersonalFarmIsRegisteredAndEnteredWhenRequested()
    {
        using var session = new HostSession();
        // The warp is requested first so that the pending location request can be checked after
        // the farm arrives.
        Game1.warpFarmer(Protocol.FarmName(5), 1, 1, 2, false);
        var data = new MemoryStream();
        // The payload is written in the order readActiveLocation consumes it here: a false bool,
        // the assembly-qualified type name, the map path, the location name and an empty string.
        var writer = new BinaryWriter(data);
        writer.Write(false);
        writer.Write(typeof(Farm).AssemblyQualifiedName!);
        writer.Write("Maps/Farm");
        writer.Write(Protocol.FarmName(5));
        writer.Write("");
        // The incoming message is attributed to HostGame.HostId; afterwards the registered farm 5
        // is the exact object the pending request points at.
        Game1.multiplayer.readActiveLocation(new IncomingMessage(1, HostGame.HostId, data.ToArray()));
        Farm incoming = Worlds.Find(5)!;
        Assert.Same(incoming, Game1.locationRequest!.Location);
    }

    [Fact]
    public void FarmWarpsGoToTheOwnFarmAndTheMailMarkerShowsOnlyThere()
    {
        using var session = new HostSession();
        Farmer alex = session.Join();
        Game1.currentLocation = Game1.getLocationFromName("Town")!;
        // The request is for the shared name Farm and starts from Town; the patched warp rewrites
        // it to the joined player's own farm name.
        Game1.warpFarmer(Game1.getLocationRequest("Farm"), 1, 1, 2);
        Assert.Equal(Protocol.FarmName(alex.UniqueMultiplayerID), Game1.locationRequest!.Name);
        // A null from completeWarp maps to Point.Zero, so a failed warp fails the equality instead
        // of throwing. The tile (12, 9) matches the arrival the example host prints.
        Assert.Equal(new Point(12, 9), Game1.completeWarp() == null ? Point.Zero : Game1.player.TilePoint);

        alex.mailbox.Add("letter");
        Farm own = Worlds.Find(alex.UniqueMultiplayerID)!, other = Worlds.Find(HostGame.NeighbourId)!;
        // draw is called with a null SpriteBatch only so the patched Farm.draw sets
        // mailMarkerShown. With mail waiting, the marker must appear on Alex's farm and not on the
        // neighbour's farm.
        own.draw(null!);
        other.draw(null!);
        Assert.True(own.mailMarkerShown);
        Assert.False(other.mailMarkerShown);
        // The farmer's mailbox position and the farm's main mailbox both resolve to (14, 7), and
        // the main farmhouse is the house Worlds links to this farm.
        Assert.Equal(new Point(14, 7), alex.getMailboxPosition());
        Assert.Equal(new Point(14, 7), own.GetMainMailboxPosition());
        Assert.Same(Worlds.House(own), own.GetMainFarmHouse());
    }

    [Fact]
    public void ShippingGoesToTheSellersBinAndTransfersAreBlockedWithPrivateWallets()
    {
        using var session = new HostSession();
        Farmer alex = session.Join();
        // Separate wallets are switched on so that the shipped item lands in the seller's personal
        // bin.
        alex.team.useSeparateWallets.Value = true;
        Farm own = Worlds.Find(alex.UniqueMultiplayerID)!;
        var item = new StardewValley.Object("24", 3);
        own.shipItem(item, alex);
        Assert.Same(item, Assert.Single(alex.personalShippingBin.Value!));
        // The base farm still records the item as the last one shipped, even though it went into
        // the personal bin.
        Assert.Same(item, Game1.getFarm().lastItemShipped);

        // With the private economy flag set in the server host's modData, sendMoney refuses the
        // transfer. Alex's money stays at 500, and the last HUD message gives the reason.
        Game1.serverHost!.modData["MultiFarm.Core/PrivateEconomy"] = "1";
        ((ManorHouse)Game1.getLocationFromName("ManorHouse")!).sendMoney(Game1.serverHost, 100);
        Assert.Equal(500, alex.Money);
        Assert.Equal("Money transfers are disabled on this personal-wallet server.", Game1.hudMessages[^1].message);
    }

    [Fact]
    public void UnexpectedInstructionLayoutThrowsAndPatchesNothing()
    {
        var harmony = new Harmony("MultiFarm.Tests.Layout");
        var method = AccessTools.Method(typeof(Farm), nameof(Farm.GetMainFarmHouse));
        // Applying MailMarker to GetMainFarmHouse, whose instructions it does not expect, must
        // throw, and afterwards this Harmony ID owns no patched method.
        Assert.ThrowsAny<Exception>(() => harmony.Patch(method,
            transpiler: new HarmonyMethod(AccessTools.Method("MultiFarm.Core.Patches:MailMarker"))));
        Assert.Empty(TestHost.PatchedBy(harmony.Id));
    }
}
