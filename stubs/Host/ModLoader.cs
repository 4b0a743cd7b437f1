/*
 * Stand-in of the game's mod loader, part of the example host: reads each mod folder's
 * manifest.json, config.json and i18n/default.json, creates the mod's entry class from its
 * EntryDll and calls Entry, dependencies first. Every mod gets its own helper and events.
 */
using System.Reflection;
using System.Text.Json;
using StardewModdingAPI;
using StardewModdingAPI.Events;

namespace MultiFarm.Host;

public sealed record LoadedMod(Manifest Manifest, Mod Mod, ModEvents Events, string Folder);

public static class ModLoader
{
    /// <summary>Loads the mods in the folders; otherIds names mods loaded outside these folders (such as a server mod).</summary>
    public static List<LoadedMod> Load(IEnumerable<string> folders, IEnumerable<string> otherIds, Action<ModMessage> send, TextWriter? log = null)
    {
        var manifests = folders.Select(folder => (Folder: folder, Manifest: JsonSerializer.Deserialize<Manifest>(
            File.ReadAllText(Path.Combine(folder, "manifest.json")))!)).ToList();
        var registry = new ModRegistry(manifests.Select(entry => entry.Manifest.UniqueID).Concat(otherIds).ToList());
        var loaded = new List<LoadedMod>();
        // The core comes first: a mod whose manifest names a dependency waits for it.
        foreach (var (folder, manifest) in manifests.OrderBy(entry => DependsOnOthers(entry.Folder)))
        {
            string dll = Path.Combine(folder, manifest.EntryDll);
            string name = Path.GetFileNameWithoutExtension(dll);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(dll);
            Type type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
            var mod = (Mod)Activator.CreateInstance(type)!;
            var events = new ModEvents();
            string i18n = Path.Combine(folder, "i18n", "default.json");
            var texts = File.Exists(i18n) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(i18n))! : [];
            mod.ModManifest = manifest;
            mod.Monitor = new StardewModdingAPI.Monitor(manifest.Name, log);
            mod.Helper = new ModHelper(folder, events, registry, new TranslationHelper(texts), new InputHelper(),
                new MultiplayerHelper(manifest.UniqueID, send));
            mod.Entry(mod.Helper);
            loaded.Add(new(manifest, mod, events, folder));
        }
        return loaded;
    }

    private static bool DependsOnOthers(string folder) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json"))).RootElement.TryGetProperty("Dependencies", out _);
}
