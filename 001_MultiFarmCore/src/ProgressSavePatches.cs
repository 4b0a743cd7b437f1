/*
 * Restores per-player progress locations while the game loads a save. Install hooks the save
 * loader's location restore. Before it runs, a prefix recreates each private progress location
 * that is in the saved list but missing from the world. A transpiler changes the key the loader
 * uses to match saved locations, so private ones match by unique name rather than by plain name.
 * The transpiler runs while Install patches, so a loader whose code no longer fits the expected
 * pattern makes patching throw instead of merging locations by the wrong key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StardewValley;
using StardewValley.Locations;
using Netcode;
using HarmonyLib;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace MultiFarm.Core;

public static class ProgressSavePatches
{
    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(SaveGame),
            nameof(SaveGame.loadDataToLocations)),
            prefix: new HarmonyMethod(typeof(ProgressSavePatches), nameof(BeforeRestore)),
            transpiler: new HarmonyMethod(typeof(ProgressSavePatches),
                nameof(ResolveSavedIdentity)));
    }

    /// <summary>Recreates missing private progress locations found in the saved data.</summary>
    public static void Restore(IEnumerable<GameLocation> fromLocations)
    {
        foreach (var incoming in fromLocations.Where(ProgressLocations.IsPrivate)) {
            var existing = ProgressLocations.Find(incoming.NameOrUniqueName);
            // A location that already exists is left as it is, so this only fills gaps and never
            // replaces live state.
            if (existing is not null) continue;
            // Recreation needs three things: a name that parses into a save name and owner, an
            // owner found in farmhandData, and, for the three named save names, an incoming object
            // of the matching subclass. A saved "CommunityCenter" that arrives as a plain
            // GameLocation fails the check and reaches the throw below.
            if (ProgressLocations.TryOwner(incoming.NameOrUniqueName,
                    out string? saveName, out long owner)
                && Game1.netWorldState.Value.farmhandData.TryGetValue(
                    owner, out var farmer)
                && (!(saveName == "CommunityCenter" &&
                      incoming is not CommunityCenter)
                    && (!(saveName == "ArchaeologyHouse" &&
                          incoming is not LibraryMuseum)
                        && !(saveName == "JojaMart" &&
                             incoming is not JojaMart))))
            {
                ProgressLocations.Create(saveName!, farmer);
                continue;
            }
            throw new InvalidDataException(
                "Saved personal progress location has an invalid type or missing owner.");
        }
    }

    /// <summary>
    /// Harmony binds the fromLocations parameter by name, so this runs against the same list the
    /// loader is about to merge.
    /// </summary>
    private static void BeforeRestore(List<GameLocation> fromLocations)
    {
        Restore(fromLocations);
    }

    /// <summary>
    /// Returns the name used to match a saved location: the unique name for private
    /// locations, the plain name otherwise.
    /// </summary>
    public static string SavedIdentity(GameLocation location)
    {
        return ProgressLocations.IsPrivate(location)
            ? location.NameOrUniqueName : location.Name;
    }

    private static IEnumerable<CodeInstruction> ResolveSavedIdentity(
        IEnumerable<CodeInstruction> source)
    {
        var code = source.ToList();
        var field = AccessTools.Field(typeof(GameLocation), nameof(GameLocation.name));
        var lookup = AccessTools.Method(typeof(Game1), nameof(Game1.getLocationFromName),
            new[] { typeof(string) });
        int replaced = 0;
        for (int i = 0; i < code.Count; i++) {
            // Matches three instructions in a row: load the location's name net field, read its
            // Value, then pass that string to getLocationFromName.
            if (i + 2 < code.Count
                && code[i].opcode == OpCodes.Ldfld
                && Equals(code[i].operand, field)
                && code[i + 1].operand is MethodInfo getter
                && getter.Name == "get_Value"
                && code[i + 2].Calls(lookup))
            {
                // The get_Value instruction is dropped, so any jump label or exception block
                // attached to it would be lost; refusing is the only option here.
                if (code[i + 1].labels.Count != 0
                    || code[i + 1].blocks.Count != 0)
                    throw new InvalidOperationException(
                        "Unsupported save-location lookup control flow.");
                // Copying code[i] keeps its labels and blocks. The static call takes the location
                // reference that ldfld would have consumed and leaves a string, which stands in
                // for both ldfld and get_Value. The i++ below skips the getter.
                yield return new CodeInstruction(code[i]) {
                    opcode = OpCodes.Call,
                    operand = AccessTools.Method(typeof(ProgressSavePatches),
                        nameof(SavedIdentity))
                };
                replaced++;
                i++;
                continue;
            }
            yield return code[i];
        }
        // Zero matches means the loader changed shape; more than one would rewrite lookups this
        // patch was not written for.
        if (replaced != 1)
            throw new InvalidOperationException(
                "Expected exactly one saved-location merge lookup.");
    }
}
