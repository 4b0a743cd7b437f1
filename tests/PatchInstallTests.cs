/*
 * Checks the Harmony patch lifecycle of the two mods when the server mod is not local. The client
 * installs its patches on load, while the core patches nothing until a peer context lists
 * MultiFarm.Server. The core removes its patches when the game returns to the title.
 */
using StardewModdingAPI;
using Xunit;

namespace MultiFarm.Tests;

public class PatchInstallTests
{
    [Fact]
    public void EveryPatchInstallsWithTheSessionAndIsRemovedWhenItEnds()
    {
        var log = new StringWriter();
        var mods = TestHost.LoadMods(serverLocal: false, log);
        // The loader returns core before client, even though TestHost lists the client folder
        // first.
        Assert.Equal(["MultiFarm.Core", "MultiFarm.Client"], mods.Select(mod => mod.Manifest.UniqueID));
        Assert.Empty(TestHost.PatchedBy("MultiFarm.Core"));
        Assert.Equal(6, TestHost.PatchedBy("MultiFarm.Client").Count);

        // Peer 1 is announced as host carrying MultiFarm.Server 0.1.16, and this announcement is
        // what turns the core session on.
        mods[0].Events.Multiplayer.RaisePeerContextReceived(new MultiplayerPeer(1, true,
            [new MultiplayerPeerMod("MultiFarm.Server", new SemanticVersion("0.1.16"))]));
        Assert.True(Core.ModEntry.SessionActive);
        var patched = TestHost.PatchedBy("MultiFarm.Core").Select(method => method.DeclaringType!.Name + "." + method.Name).ToList();
        Assert.Contains("Multiplayer.readActiveLocation", patched);
        Assert.Contains("SaveGame.loadDataToLocations", patched);
        Assert.Contains("NetReliableSenderChannel.ReceiveAcknowledge", patched);
        Assert.Contains("GameLocation.performAction", patched);
        Assert.Contains("BusStop.busRepaired", patched);
        Assert.Contains("Farm.draw", patched);

        mods[0].Events.GameLoop.RaiseReturnedToTitle();
        Assert.False(Core.ModEntry.SessionActive);
        Assert.Empty(TestHost.PatchedBy("MultiFarm.Core"));
        Assert.Contains("MultiFarm session ended. Restored standard game behavior.", log.ToString());
        // The log is also searched case-insensitively for any failure text from installing or
        // removing the patches.
        Assert.DoesNotContain("failed", log.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
