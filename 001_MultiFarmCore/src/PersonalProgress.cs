/*
 * Keeps a separate record of bundle progress, bundle rewards, museum placements, lost-book count,
 * theater build date and community center areas and stars for each non-host farmer, stored as JSON
 * in that farmer's modData. ProgressRuntime loads that JSON into net fields and writes it back on
 * Flush. PersonalProgress caches one runtime per farmer and picks the acting farmer from a
 * per-thread scope set by UseActor, or from the local player on a client. Harmony prefixes on the
 * world-state getters then hand that runtime's fields to game code in place of the shared ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Network;
using HarmonyLib;

namespace MultiFarm.Core;

public sealed class ProgressRuntime : INetObject<NetFields>
{
    public NetFields NetFields { get; } = new("ProgressRuntime");
    public Farmer Owner { get; }
    public NetBundles Bundles { get; } = new();
    public NetIntDictionary<bool, NetBool> Rewards { get; } = new();
    public NetVector2Dictionary<string, NetString> Museum { get; } = new();
    public NetInt Books { get; } = new();
    public NetLong TheaterBuildDate { get; } = new(-1);
    public ProgressSnapshot Snapshot { get; private set; }
    /// <summary>
    /// The JSON this runtime was built from or last wrote; Get and PersonalProgress.Flush compare
    /// it with modData to tell whether the runtime still matches the stored record.
    /// </summary>
    internal string StoredJson { get; private set; }

    internal ProgressRuntime(Farmer owner, string json)
    {
        NetFields.SetOwner(this).AddField(Bundles, "bundles").AddField(Rewards, "rewards").AddField(Museum, "museum").AddField(Books, "books").AddField(TheaterBuildDate, "theaterBuildDate");
        Owner = owner;
        Snapshot = ProgressSnapshot.Parse(json, owner.UniqueMultiplayerID);
        StoredJson = json;
        Books.Value = Snapshot.LostBooks;
        TheaterBuildDate.Value = Snapshot.TheaterBuildDate;
        // Arrays are cloned so the net fields and the snapshot never share a bundle array.
        foreach (KeyValuePair<int, bool[]> pair in Snapshot.Bundles) Bundles.Add(pair.Key, (bool[])pair.Value.Clone());
        foreach (KeyValuePair<int, bool> pair in Snapshot.Rewards) Rewards.Add(pair.Key, pair.Value);
        foreach (ProgressSnapshot.MuseumDonation donation in Snapshot.Museum) Museum.Add(new Vector2(donation.X, donation.Y), donation.ItemId);
        // Marking clean here keeps the initial fill from counting as a change, so an immediate
        // Flush with nothing edited returns early.
        NetFields.MarkClean();
    }

    public void Flush(bool force = false)
    {
        // Areas and plaque stars live on the farmer's own community center location rather than in
        // these net fields, so they are compared with the snapshot by hand.
        CommunityCenter center = ProgressLocations.Find(ProgressLocations.Name("CommunityCenter", Owner.UniqueMultiplayerID)) as CommunityCenter;
        bool cc = center != null && (!center.areasComplete.SequenceEqual(Snapshot.Areas) || center.numberOfStarsOnPlaque.Value != Snapshot.Stars);
        if (!force && !Bundles.Dirty && !Rewards.Dirty && !Museum.Dirty && !Books.Dirty && !TheaterBuildDate.Dirty && !cc) return;
        Snapshot.LostBooks = Books.Value;
        Snapshot.TheaterBuildDate = TheaterBuildDate.Value;
        Snapshot.Bundles = Bundles.Pairs.ToDictionary(pair => pair.Key, pair => (bool[])pair.Value.Clone());
        Snapshot.Rewards = Rewards.Pairs.ToDictionary(pair => pair.Key, pair => pair.Value);
        Snapshot.Museum = Museum.Pairs.Select(pair => new ProgressSnapshot.MuseumDonation((int)pair.Key.X, (int)pair.Key.Y, pair.Value)).ToList();
        if (center != null)
        {
            Snapshot.Areas = center.areasComplete.ToArray();
            Snapshot.Stars = center.numberOfStarsOnPlaque.Value;
        }
        string json = Snapshot.Serialize(Owner.UniqueMultiplayerID);
        // modData is rewritten only when the serialized text differs, so a forced flush with no
        // real change leaves it as it was.
        if (json != StoredJson)
        {
            Owner.modData[ProgressSnapshot.DataKey] = json;
            StoredJson = json;
        }
        // Resetting the dirty flags lets the next Flush return early unless something changes
        // again.
        NetFields.MarkClean();
    }
}

public static class PersonalProgress
{
    /// <summary>
    /// A weak table, so a cached runtime does not keep its Farmer alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Farmer, ProgressRuntime> Cache = new();

    /// <summary>
    /// Per-thread, so a scope opened on one thread does not change the actor seen on another.
    /// </summary>
    [ThreadStatic]
    private static Farmer scopeActor;

    public static bool Enabled => Game1.MasterPlayer?.modData.TryGetValue(ProgressSnapshot.PolicyKey, out string value) == true && value == "1";
    /// <summary>
    /// A scoped actor wins; without one the local player is used on a client, and the host gets
    /// null, so its code keeps the shared state.
    /// </summary>
    public static Farmer Actor => scopeActor ?? (Game1.IsClient ? Game1.player : null);
    /// <summary>
    /// Null unless the master player's flag is exactly "1", the actor is not the main player, and
    /// the actor has a stored record.
    /// </summary>
    public static ProgressRuntime Current => Enabled && Actor is { IsMainPlayer: false } actor && actor.modData.ContainsKey(ProgressSnapshot.DataKey) ? Get(actor) : null;

    public static ProgressRuntime Get(Farmer farmer)
    {
        if (!farmer.modData.TryGetValue(ProgressSnapshot.DataKey, out string json)) throw new InvalidDataException("Missing UID-bound personal progress. The server must initialize it before admission.");
        // If modData now holds different text than the cached runtime was built from, the cached
        // runtime is dropped and rebuilt from the new text.
        if (Cache.TryGetValue(farmer, out ProgressRuntime cached) && cached.StoredJson == json) return cached;
        Cache.Remove(farmer);
        ProgressRuntime created = new(farmer, json);
        Cache.Add(farmer, created);
        return created;
    }

    public static IDisposable UseActor(Farmer actor)
    {
        // Saving the previous actor lets scopes nest: disposing the inner scope puts the outer
        // actor back.
        Farmer previous = scopeActor;
        scopeActor = actor;
        return new RestoreScope(() => scopeActor = previous);
    }

    public static void Flush(Farmer farmer)
    {
        // Does nothing when no runtime is cached or modData has changed underneath it, so an
        // outdated runtime never overwrites newer JSON.
        if (Cache.TryGetValue(farmer, out ProgressRuntime runtime) && farmer.modData.TryGetValue(ProgressSnapshot.DataKey, out string json) && runtime.StoredJson == json) runtime.Flush();
    }

    public static ProgressSnapshot SharedBaseline(long owner)
    {
        NetWorldState state = Game1.netWorldState.Value;
        // The private backing fields are read by reflection instead of through the public getters,
        // since those getters are patched and could return an actor's own copy.
        NetBundles bundles = (NetBundles)AccessTools.Field(typeof(NetWorldState), "bundles").GetValue(state);
        NetIntDictionary<bool, NetBool> rewards = (NetIntDictionary<bool, NetBool>)AccessTools.Field(typeof(NetWorldState), "bundleRewards").GetValue(state);
        NetVector2Dictionary<string, NetString> museum = (NetVector2Dictionary<string, NetString>)AccessTools.Field(typeof(NetWorldState), "museumPieces").GetValue(state);
        NetIntDelta books = (NetIntDelta)AccessTools.Field(typeof(NetWorldState), "lostBooksFound").GetValue(state);
        // Uses the first community center that is not private; with none, the baseline has six
        // unset areas and zero stars.
        CommunityCenter center = Game1.locations.OfType<CommunityCenter>().FirstOrDefault(location => !ProgressLocations.IsPrivate(location));
        return new ProgressSnapshot
        {
            OwnerUid = owner.ToString(CultureInfo.InvariantCulture),
            Bundles = bundles.Pairs.ToDictionary(pair => pair.Key, pair => (bool[])pair.Value.Clone()),
            Rewards = rewards.Pairs.ToDictionary(pair => pair.Key, pair => pair.Value),
            Museum = museum.Pairs.Select(pair => new ProgressSnapshot.MuseumDonation((int)pair.Key.X, (int)pair.Key.Y, pair.Value)).ToList(),
            Areas = center?.areasComplete.ToArray() ?? new bool[6],
            Stars = center?.numberOfStarsOnPlaque.Value ?? 0,
            LostBooks = books.Value,
            TheaterBuildDate = Game1.MasterPlayer.team.theaterBuildDate.Value
        };
    }

    public static void InstallFieldPatches(Harmony harmony)
    {
        ProgressLocations.InstallLookup(harmony);
        harmony.Patch(AccessTools.PropertyGetter(typeof(NetWorldState), nameof(NetWorldState.Bundles)), prefix: new HarmonyMethod(typeof(PersonalProgress), nameof(Bundles)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(NetWorldState), nameof(NetWorldState.BundleRewards)), prefix: new HarmonyMethod(typeof(PersonalProgress), nameof(Rewards)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(NetWorldState), nameof(NetWorldState.MuseumPieces)), prefix: new HarmonyMethod(typeof(PersonalProgress), nameof(Museum)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(NetWorldState), nameof(NetWorldState.LostBooksFound)), prefix: new HarmonyMethod(typeof(PersonalProgress), nameof(GetBooks)));
        harmony.Patch(AccessTools.PropertySetter(typeof(NetWorldState), nameof(NetWorldState.LostBooksFound)), prefix: new HarmonyMethod(typeof(PersonalProgress), nameof(SetBooks)));
    }

    /// <summary>
    /// Each prefix returns false to skip the original getter and return the runtime's field, or
    /// true to let the shared value through when there is no current runtime.
    /// </summary>
    private static bool Bundles(ref NetBundles __result) { var value = Current; if (value == null) return true; __result = value.Bundles; return false; }
    private static bool Rewards(ref NetIntDictionary<bool, NetBool> __result) { var value = Current; if (value == null) return true; __result = value.Rewards; return false; }
    private static bool Museum(ref NetVector2Dictionary<string, NetString> __result) { var value = Current; if (value == null) return true; __result = value.Museum; return false; }
    private static bool GetBooks(ref int __result) { var value = Current; if (value == null) return true; __result = value.Books.Value; return false; }
    /// <summary>
    /// The stored count is clamped to 0..21: setting 25 stores 21 and setting -3 stores 0.
    /// </summary>
    private static bool SetBooks(int value) { var current = Current; if (current == null) return true; current.Books.Value = Math.Clamp(value, 0, 21); return false; }

    private sealed class RestoreScope : IDisposable
    {
        private Action restore;
        public RestoreScope(Action action) => restore = action;
        /// <summary>
        /// The action is cleared before it runs, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() { Action action = restore; restore = null; action?.Invoke(); }
    }
}
