using HarmonyLib;
using MultiFarm.Host;
using StardewModdingAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiFarm.Tests;

/// <summary>Starts both mods from their build folders, as the loader does.</summary>
internal static class TestHost
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly List<ModMessage> Sent = [];

    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "MultiFarm.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static string ModFolder(string project) =>
        Path.GetDirectoryName(Directory.GetFiles(Path.Combine(Root, project, "bin"), "manifest.json", SearchOption.AllDirectories).First())!;

    public static List<LoadedMod> LoadMods(bool serverLocal, TextWriter log) =>
        ModLoader.Load([ModFolder("002_MultiFarmClient"), ModFolder("001_MultiFarmCore")],
            serverLocal ? ["MultiFarm.Server"] : [], Sent.Add, log);

    public static List<System.Reflection.MethodBase> PatchedBy(string owner) =>
        Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method)?.Owners.Contains(owner) == true).ToList();
}
