/*
 * Shared setup for the tests. TestHost finds the solution root above the test binaries, loads the
 * client and core mods through ModLoader, and lists the methods a Harmony owner has patched.
 * HostSession builds the example world as host and loads the mods with the server marked as local.
 * Test parallelization is switched off for the assembly because Game1 fields and Harmony patches
 * are process-wide.
 */
using HarmonyLib;
using MultiFarm.Host;
using StardewModdingAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiFarm.Tests;

/// <summary>Starts both mods from their build folders, as the loader does.</summary>
internal static class TestHost
{
    /// <summary>
    /// Computed once per process: FindRoot climbs parent folders until one contains MultiFarm.slnx.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Every mod message the loaded mods send is appended here; nothing in these files clears it,
    /// so it accumulates across tests.
    /// </summary>
    public static readonly List<ModMessage> Sent = [];

    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "MultiFarm.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static string ModFolder(string project) => HostGame.ModFolder(Root, project);

    /// <summary>
    /// With serverLocal true, MultiFarm.Server counts as locally present, which is how HostSession
    /// gets an active core session without a peer message.
    /// </summary>
    public static List<LoadedMod> LoadMods(bool serverLocal, TextWriter log) =>
        ModLoader.Load([ModFolder("002_MultiFarmClient"), ModFolder("001_MultiFarmCore")],
            serverLocal ? ["MultiFarm.Server"] : [], Sent.Add, log);

    /// <summary>
    /// Returns only methods whose patch info lists the given owner among its owners.
    /// </summary>
    public static List<System.Reflection.MethodBase> PatchedBy(string owner) =>
        Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method)?.Owners.Contains(owner) == true).ToList();
}

/// <summary>The example save loaded in this process as the host, with the core's session on until disposed.</summary>
internal sealed class HostSession : IDisposable
{
    public readonly List<LoadedMod> Mods;

    public HostSession()
    {
        HostGame.BuildWorld(asHost: true);
        Mods = TestHost.LoadMods(serverLocal: true, TextWriter.Null);
        // World readiness is set after the mods load, and the constructor then requires the core
        // session to be active.
        Context.IsWorldReady = true;
        Assert.True(Core.ModEntry.SessionActive);
    }

    /// <summary>Makes the farmhand Alex the local, joined player.</summary>
    public StardewValley.Farmer Join()
    {
        // The current player is recorded as the server host before the local player is swapped to
        // the farmhand, with isClient set so the game runs as a joined client.
        StardewValley.Game1.serverHost = StardewValley.Game1.player;
        StardewValley.Game1.isClient = true;
        return StardewValley.Game1.player = StardewValley.Game1.GetPlayer(HostGame.FarmhandId)!;
    }

    public void Dispose()
    {
        // Reports the host peer with no mods, then clears the server host, the client flag and
        // world readiness so the next test starts fresh.
        Mods[0].Events.Multiplayer.RaisePeerContextReceived(new MultiplayerPeer(HostGame.HostId, true, []));
        (StardewValley.Game1.serverHost, StardewValley.Game1.isClient, Context.IsWorldReady) = (null, false, false);
    }
}
