/*
 * Saves items a client player holds inside bundle and museum donation menus into the player's
 * progress snapshot as XML, and returns them when the menu closes. Postfixes on the menus' click,
 * key and update methods, plus a per-tick call from the mod entry, sample the held items through
 * Held. They compare the result with the last values kept per farmer in Captures, and only a
 * change rewrites PendingItems and flushes. A museum-click prefix records which personal museum
 * tile a piece was lifted from, so Recover can try that tile first. On close, BeforeClose encodes
 * what is held, clears the menu's held fields and runs Recover, which puts items back into
 * inventory or the museum and keeps whatever does not fit as unclaimed.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using HarmonyLib;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.SaveSerialization;

namespace MultiFarm.Core;

/// <summary>Tracks and recovers inventory for vanilla donation menus.</summary>
public static class DonationRecovery
{
    /// <summary>
    /// State from the last sample for one farmer: the tracked menu, the tile a held museum piece
    /// came from, and each held item's reference, stack, quality and museum flag.
    /// </summary>
    private sealed class CaptureState
    {
        public object Menu;
        public ProgressSnapshot.MuseumTile MuseumOrigin;
        public List<(Item Item, int Stack, int Quality, bool Museum)> Values = new();
    }

    /// <summary>
    /// Keyed on the Farmer instance, so an entry lives only while that farmer object is still
    /// referenced elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<Farmer, CaptureState> Captures = new();
    /// <summary>
    /// Private field of MuseumMenu, read in Held and reset in BeforeClose through reflection.
    /// </summary>
    private static readonly FieldInfo HoldingMuseumPiece = AccessTools.Field(typeof(MuseumMenu), "holdingMuseumPiece");

    /// <summary>
    /// Serializes a one-item copy with the original stack set on it, using the game's save
    /// serializer. Output over 32768 characters throws, which matches the cap Decode applies when
    /// reading it back.
    /// </summary>
    public static ProgressSnapshot.RecoveryItem Encode(Item item, bool museumPiece = false, ProgressSnapshot.MuseumTile originalTile = null)
    {
        var copy = item.getOne();
        copy.Stack = item.Stack;
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        SaveSerializer.GetSerializer(typeof(Item)).Serialize(writer, copy);
        var xml = writer.ToString();
        if (xml.Length > 32768)
            throw new InvalidDataException("Donation recovery item exceeds the size limit.");

        return new ProgressSnapshot.RecoveryItem(xml, museumPiece, originalTile);
    }

    /// <summary>
    /// Reads with DTDs prohibited, no resolver and a 32768-character cap. It accepts only a
    /// StardewValley.Object whose stack is from 1 to its maximum stack size, and rewraps the
    /// serializer's InvalidOperationException so callers get InvalidDataException for damaged data.
    /// </summary>
    public static Item Decode(ProgressSnapshot.RecoveryItem saved)
    {
        using var reader = new StringReader(saved.Xml);
        using var xml = XmlReader.Create(reader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32768
        });
        try
        {
            if (SaveSerializer.GetSerializer(typeof(Item)).Deserialize(xml) is not Item item || item is not StardewValley.Object || item.Stack <= 0 || item.Stack > item.maximumStackSize())
                throw new InvalidDataException("Invalid donation recovery item.");
            return item;
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidDataException("Damaged donation recovery item.", ex);
        }
    }

    /// <summary>
    /// Returns held items in a fixed order, which Capture relies on because it compares by index.
    /// For the bundle menu that is the cursor item first, then partial donation components; for the
    /// museum menu it is the cursor item with its museum-piece flag. Empty stacks are skipped, and
    /// any other menu gives an empty list.
    /// </summary>
    private static List<(Item Item, bool Museum)> Held(object menu)
    {
        var items = new List<(Item, bool)>();
        if (menu is JunimoNoteMenu note)
        {
            if (note.heldItem is Item held && held.Stack > 0) items.Add((held, false));
            items.AddRange(note.partialDonationComponents.Where(item => item.Stack > 0).Select(item => (item, false)));
        }
        else if (menu is MuseumMenu museum && museum.heldItem is Item held && held.Stack > 0)
            items.Add((held, (bool)HoldingMuseumPiece.GetValue(museum)));
        return items;
    }

    /// <summary>Captures held item changes without hooking every inventory interaction.</summary>
    public static void CaptureActive()
    {
        if (!Game1.IsClient || PersonalProgress.Current is not ProgressRuntime progress) return;
        Capture(Game1.activeClickableMenu, progress);
    }

    private static void Capture(object menu, ProgressRuntime progress)
    {
        // Once the state has no tracked menu, untracked menus return here. The first untracked
        // menu after a tracked one still runs: its held list is empty, so the count differs,
        // PendingItems becomes an empty list and Menu resets to null.
        var state = Captures.GetOrCreateValue(progress.Owner);
        var tracked = menu is JunimoNoteMenu or MuseumMenu;
        if (!tracked && state.Menu == null) return;
        var held = Held(menu);
        // The origin tile only survives while the same menu still holds a museum piece.
        if (menu != state.Menu || !held.Any(pair => pair.Museum)) state.MuseumOrigin = null;
        // A stack going from 5 to 3, a swapped item reference, or a changed quality or museum flag
        // at any index counts as a change.
        var changed = state.Values.Count != held.Count || held.Where((pair, index) =>
            index >= state.Values.Count || pair.Item != state.Values[index].Item ||
            pair.Item.Stack != state.Values[index].Stack || pair.Item.Quality != state.Values[index].Quality ||
            pair.Museum != state.Values[index].Museum).Any();
        // Set before the early return, so a menu switch is recorded even when the held values
        // match.
        state.Menu = tracked ? menu : null;
        if (!changed) return;

        progress.Snapshot.PendingItems = held.Select(pair => Encode(pair.Item, pair.Museum, pair.Museum ? state.MuseumOrigin : null)).ToList();
        state.Values = held.Select(pair => (pair.Item, pair.Item.Stack, pair.Item.Quality, pair.Museum)).ToList();
        progress.Flush(true);
    }

    /// <summary>Returns active held pieces and restores museum items assigned to a local donation request.</summary>
    public static void Recover(Farmer owner)
    {
        var progress = PersonalProgress.Get(owner);
        // The final ToList decodes every entry before anything is changed, so one damaged entry
        // throws and leaves the snapshot as it was.
        var saved = progress.Snapshot.UnclaimedItems
            .Concat(progress.Snapshot.PendingItems)
            .ToList()
            .Select(entry => (entry, Decode(entry)))
            .ToList();
        var retained = new List<ProgressSnapshot.RecoveryItem>();
        using (PersonalProgress.UseActor(owner))
        {
            foreach (var (entry, item) in saved)
            {
                if (entry.MuseumPiece)
                {
                    // The helper account may be unloaded; route the tile logic through ProgressLocations.
                    if (progress.Museum.Pairs.Any(pair => pair.Value == item.ItemId)) continue;
                    // A piece whose item id is already placed in the personal museum is dropped,
                    // not retained. Otherwise the original tile is preferred if it is still
                    // suitable; the chosen spot is checked again before use, and a failed check
                    // keeps the entry unclaimed for a later Recover.
                    var museum = (LibraryMuseum)ProgressLocations.Create("ArchaeologyHouse", owner);
                    var origin = entry.OriginalTile;
                    var spot = origin is not null && museum.isTileSuitableForMuseumPiece(origin.X, origin.Y)
                        ? new(origin.X, origin.Y)
                        : museum.getFreeDonationSpot();
                    if (museum.isTileSuitableForMuseumPiece((int)spot.X, (int)spot.Y)) progress.Museum.Add(spot, item.ItemId);
                    else retained.Add(entry);
                    continue;
                }
                var overflow = owner.addItemToInventory(item);
                // Leftover that does not fit in inventory is re-encoded without the museum flag.
                if (overflow is { Stack: > 0 }) retained.Add(Encode(overflow));
            }

            // Pending and unclaimed lists are replaced only after every entry has been handled.
            progress.Snapshot.PendingItems.Clear();
            progress.Snapshot.UnclaimedItems = retained;
            progress.Flush(true);
        }
    }

    private static void AfterMenu(IClickableMenu __instance)
    {
        if (Game1.IsClient && PersonalProgress.Current is ProgressRuntime progress)
        {
            Capture(__instance, progress);
            progress.Flush(false);
        }
    }

    /// <summary>
    /// Prefix that runs only when nothing is held and the click is outside the inventory. The
    /// screen point is unscaled from the UI, offset by the viewport and divided by the tile size: x
    /// 200 at scale 1 with viewport X 640 and 64-pixel tiles gives 840 / 64 = tile 13.
    /// </summary>
    private static void BeforeMuseumClick(MuseumMenu __instance, int x, int y)
    {
        if (!Game1.IsClient || PersonalProgress.Current is not ProgressRuntime progress) return;
        if (__instance.heldItem != null || __instance.inventory.isWithinBounds(x, y)) return;
        var tileX = (int)(Utility.ModifyCoordinateFromUIScale(x) + Game1.viewport.X) / Game1.tileSize;
        var tileY = (int)(Utility.ModifyCoordinateFromUIScale(y) + Game1.viewport.Y) / Game1.tileSize;
        if (!progress.Museum.ContainsKey(new(tileX, tileY))) return;
        var state = Captures.GetOrCreateValue(progress.Owner);
        state.Menu = __instance;
        state.MuseumOrigin = new(tileX, tileY);
    }

    /// <summary>
    /// Prefix on menu shutdown and cleanup. The origin tile is used only if it was recorded for
    /// this same menu instance. Clearing the held fields makes a second close call on the same menu
    /// find nothing held and return early, and removing the capture state makes the next Capture
    /// start fresh.
    /// </summary>
    private static void BeforeClose(IClickableMenu __instance)
    {
        if (__instance is not (JunimoNoteMenu or MuseumMenu) || !Game1.IsClient || PersonalProgress.Current is not ProgressRuntime progress) return;
        var held = Held(__instance);
        if (held.Count == 0) return;

        var state = Captures.GetOrCreateValue(progress.Owner);
        var museumOrigin = state.Menu == __instance ? state.MuseumOrigin : null;
        progress.Snapshot.PendingItems = held.Select(pair => Encode(pair.Item, pair.Museum, pair.Museum ? museumOrigin : null)).ToList();
        if (__instance is JunimoNoteMenu note)
        {
            note.heldItem = null;
            note.partialDonationComponents.Clear();
            note.partialDonationItem = null;
        }
        else if (__instance is MuseumMenu museum)
        {
            museum.heldItem = null;
            HoldingMuseumPiece.SetValue(museum, false);
        }
        Recover(progress.Owner);
        Captures.Remove(progress.Owner);
    }

    /// <summary>
    /// Patches the base emergencyShutDown and the museum click, then only the methods each menu
    /// type declares itself. A declared close method gets BeforeClose before it and a sample after
    /// it.
    /// </summary>
    public static void InstallClientHooks(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(IClickableMenu), nameof(IClickableMenu.emergencyShutDown)),
            new HarmonyMethod(typeof(DonationRecovery), nameof(BeforeClose)));
        harmony.Patch(AccessTools.Method(typeof(MuseumMenu), nameof(MuseumMenu.receiveLeftClick)),
            new HarmonyMethod(typeof(DonationRecovery), nameof(BeforeMuseumClick)));
        // Batch changes are applied synchronously, so sampling after each client menu method is sufficient.
        foreach (var type in new[] { typeof(JunimoNoteMenu), typeof(MuseumMenu) })
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (method.Name is "receiveLeftClick" or "receiveRightClick" or "receiveKeyPress" or "update")
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(DonationRecovery), nameof(AfterMenu)));
                else if (method.Name is "cleanupBeforeExit" or "emergencyShutDown")
                    harmony.Patch(method, new HarmonyMethod(typeof(DonationRecovery), nameof(BeforeClose)),
                        new HarmonyMethod(typeof(DonationRecovery), nameof(AfterMenu)));
    }
}
