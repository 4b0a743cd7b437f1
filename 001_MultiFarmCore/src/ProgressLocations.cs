/*
 * Gives each player a private copy of the community center, museum and Joja store. Harmony
 * prefixes, installed by InstallLookup, rewrite location lookups, warps and one Gunther lookup.
 * Each copy's name is built from the canonical location name and the owner's multiplayer ID, and
 * TryOwner parses such names back. Create builds a copy on demand, adds it to Game1.locations and
 * flushes the lookup cache. AcceptIncoming slots in copies that arrive over the network. A
 * thread-static set of names under construction lets lookups made during construction fall through
 * to the shared location instead of recursing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Netcode;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Network;

namespace MultiFarm.Core;

public static class ProgressLocations
{
    private const string Prefix = "MultiFarm_Progress_";
    /// <summary>
    /// Maps canonical location names to the short kind tag used inside private names.
    /// </summary>
    private static readonly Dictionary<string, string> Kinds = new(StringComparer.Ordinal)
    {
        ["CommunityCenter"] = "CC",
        ["ArchaeologyHouse"] = "Museum",
        ["JojaMart"] = "Joja",
    };
    /// <summary>
    /// Per-thread set of unique names that Create is currently building.
    /// </summary>
    [ThreadStatic] private static HashSet<string>? creating;

    public static bool Supports(string? name) => name != null && Kinds.ContainsKey(name);
    /// <summary>
    /// For example, Name("JojaMart", 42) gives "MultiFarm_Progress_Joja_42", and a negative ID
    /// keeps its minus sign.
    /// </summary>
    public static string Name(string canonical, long owner) => Prefix + Kinds[canonical] + "_" + owner.ToString(CultureInfo.InvariantCulture);

    public static bool TryOwner(string? name, out string canonical, out long owner)
    {
        canonical = "";
        owner = 0;
        if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        foreach (var kind in Kinds)
        {
            string kindPrefix = Prefix + kind.Value + "_";
            // The final equality check makes the name round-trip, so forms like "..._CC_007" or
            // "..._CC_+7" are rejected: they parse to a number but differ from what Name builds.
            if (name.StartsWith(kindPrefix, StringComparison.Ordinal) &&
                long.TryParse(name.Substring(kindPrefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out owner) &&
                name == Name(kind.Key, owner))
            {
                canonical = kind.Key;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A private copy keeps the canonical Name and carries its owner only in the unique name, so
    /// both must agree.
    /// </summary>
    public static bool IsPrivate(GameLocation? location) =>
        location != null && TryOwner(location.NameOrUniqueName, out string canonical, out _) && location.Name == canonical;

    /// <summary>
    /// Linear scan of Game1.locations by unique name, independent of the game's lookup cache.
    /// </summary>
    public static GameLocation? Find(string unique) => Game1.locations.FirstOrDefault(location => location.NameOrUniqueName == unique);

    public static void InstallLookup(Harmony harmony)
    {
        harmony.Patch(
            original: AccessTools.Method(typeof(Game1), nameof(Game1.getLocationFromName), [typeof(string), typeof(bool)]),
            prefix: new HarmonyMethod(typeof(ProgressLocations), nameof(Lookup)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Game1), nameof(Game1.warpFarmer), [typeof(LocationRequest), typeof(int), typeof(int), typeof(int)]),
            prefix: new HarmonyMethod(typeof(ProgressLocations), nameof(Warp)));
        harmony.Patch(
            original: AccessTools.GetDeclaredMethods(typeof(Game1)).Single(method => method.Name == nameof(Game1.getCharacterFromName) && !method.IsGenericMethod && method.GetParameters().Length == 3),
            prefix: new HarmonyMethod(typeof(ProgressLocations), nameof(Resident)));
    }

    private static bool Resident(string name, ref NPC? __result)
    {
        // Only a client standing in a private museum copy is redirected; every other call runs the
        // game's own lookup.
        if (name != "Gunther" || !Game1.IsClient || !PersonalProgress.Enabled || Game1.currentLocation is not LibraryMuseum museum || !IsPrivate(museum))
            return true;
        __result = museum.characters.FirstOrDefault(npc => npc.Name == name);
        // Returning false skips the original when the local Gunther exists; otherwise the game's
        // search runs and sets the result.
        return __result == null;
    }

    private static void EnsureResident(GameLocation location)
    {
        if (location is not LibraryMuseum || location.characters.Any(npc => npc.Name == "Gunther"))
            return;
        // Reached only when this museum has no Gunther, so the Resident prefix finds none here and
        // the game's own character is returned.
        NPC? original = Game1.getCharacterFromName("Gunther", false, false);
        if (original == null)
            return;
        // The copy gets a fresh sprite but takes the original's position, facing and portrait, and
        // is homed on this copy's unique name.
        NPC copy = new(
            new AnimatedSprite("Characters\\Gunther", 0, 16, 32),
            original.Position,
            location.NameOrUniqueName,
            original.FacingDirection,
            "Gunther",
            false,
            original.Portrait);
        copy.currentLocation = location;
        location.characters.Add(copy);
    }

    private static void Warp(LocationRequest locationRequest)
    {
        if (!Game1.IsClient || !Supports(locationRequest.Name) || PersonalProgress.Current is not {} progress)
            return;
        // Rewrites the request in place so the warp lands in the owner's copy, creating it if
        // needed.
        GameLocation location = Create(locationRequest.Name, progress.Owner);
        locationRequest.Name = location.NameOrUniqueName;
        locationRequest.IsStructure = location.isStructure.Value;
        locationRequest.Location = location;
    }

    public static void AcceptIncoming(NetRoot<GameLocation> root)
    {
        if (!IsPrivate(root.Value))
            return;
        // A matching local location is replaced at the same index, otherwise the incoming one is
        // appended; flushing afterwards rebuilds the name cache.
        int index = -1;
        for (int i = 0; i < Game1.locations.Count; i++)
        {
            if (Game1.locations[i].NameOrUniqueName == root.Value.NameOrUniqueName)
            {
                index = i;
                break;
            }
        }
        if (index >= 0)
        {
            GameLocation old = Game1.locations[index];
            if (ReferenceEquals(old, root.Value))
                return;
            // Current-location references move to the new instance before the old one is removed.
            if (ReferenceEquals(Game1.currentLocation, old))
                Game1.currentLocation = root.Value;
            if (ReferenceEquals(Game1.player?.currentLocation, old))
                Game1.player!.currentLocation = root.Value;
            Game1.removeLocationFromLocationLookup(old);
            old.OnRemoved();
            Game1.locations[index] = root.Value;
        }
        else
        {
            Game1.locations.Add(root.Value);
        }
        Game1.flushLocationLookup();
    }

    private static bool Lookup(string name, ref GameLocation? __result)
    {
        if (string.IsNullOrEmpty(name))
            return true;
        if (TryOwner(name, out _, out _))
        {
            // Private names resolve only to existing copies: Find yields null when absent, and
            // returning false keeps the game from substituting a location.
            __result = Find(name);
            return false;
        }
        if (!Supports(name) || PersonalProgress.Current is not {} progress)
            return true;
        string unique = Name(name, progress.Owner.UniqueMultiplayerID);
        // While this copy is being built, a lookup of the canonical name from inside its
        // construction gets the shared location instead of re-entering Create.
        if (creating?.Contains(unique) == true)
            return true;
        __result = Create(name, progress.Owner);
        return false;
    }

    public static GameLocation Create(string canonical, Farmer owner)
    {
        string unique = Name(canonical, owner.UniqueMultiplayerID);
        if (Find(unique) is {} existing)
        {
            EnsureResident(existing);
            return existing;
        }
        creating ??= new HashSet<string>();
        // Re-entering Create for the same name on this thread throws rather than recursing without
        // end.
        if (!creating.Add(unique))
            throw new InvalidOperationException("Recursive personal location creation.");

        try
        {
            // The copy is built inside the PersonalProgress.UseActor scope for owner, which ends
            // when the try block exits.
            using var _ = PersonalProgress.UseActor(owner);
            GameLocation location = canonical switch
            {
                "CommunityCenter" => new CommunityCenter("Maps\\CommunityCenter_Ruins", canonical),
                "ArchaeologyHouse" => new LibraryMuseum("Maps\\ArchaeologyHouse", canonical),
                "JojaMart" => new JojaMart("Maps\\JojaMart", canonical),
                _ => throw new InvalidDataException("Unsupported personal progress location.")
            };
            location.uniqueName.Value = unique;
            location.reloadMap();
            EnsureResident(location);
            if (location is CommunityCenter community)
            {
                // Community center copies take their completed areas and plaque stars from the
                // owner's progress snapshot.
                ProgressSnapshot snapshot = PersonalProgress.Get(owner).Snapshot;
                community.areasComplete.Set(snapshot.Areas);
                community.numberOfStarsOnPlaque.Value = snapshot.Stars;
            }
            // Registering and flushing lets later getLocationFromName calls find the copy.
            Game1.locations.Add(location);
            Game1.flushLocationLookup();
            return location;
        }
        finally
        {
            // Runs on success and on failure, so a throwing constructor does not leave the name
            // blocked for later calls.
            creating.Remove(unique);
        }
    }
}
