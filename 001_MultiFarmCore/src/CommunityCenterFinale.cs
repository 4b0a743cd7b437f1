/*
 * Lets a client finish the community center and see its Town celebration for their own room while
 * PersonalProgress is active, by patching six game methods. A prefix and postfix pair on
 * UpdateWhenCurrentLocation passes a flag through __state, so the finale cutscene starts when the
 * goodbye timer runs out. Town event keys are rewritten to test the local player's mail instead of
 * the host's, and the Joja precondition and seen-event checks are answered from the room owner or
 * the master player.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Locations;

namespace MultiFarm.Core;

internal static class CommunityCenterFinale {
    /// <summary>
    /// Delegate to Junimo's private finalCutscene, bound once when the class is initialised.
    /// </summary>
    private static readonly Action<Junimo> PlayFinale = AccessTools.MethodDelegate<Action<Junimo>>(
        AccessTools.Method(typeof(Junimo), "finalCutscene"));
    private const string CelebrationId = "191393";
    private const string JojaCelebrationId = "502261";
    /// <summary>
    /// Room names checked with both the 'cc' and 'joja' prefixes in the Joja celebration
    /// precondition.
    /// </summary>
    private static readonly string[] DevelopmentProjects = ["Vault", "Pantry", "BoilerRoom", "CraftsRoom", "FishTank"];
    public static void Install(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(CommunityCenter), nameof(CommunityCenter.markAreaAsComplete)), prefix: null,
            postfix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(RecordCompletion)));
        harmony.Patch(AccessTools.Method(typeof(Junimo), nameof(Junimo.returnToJunimoHutToFetchStar)),
            prefix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(AllowStarDelivery)));
        harmony.Patch(AccessTools.Method(typeof(CommunityCenter), nameof(CommunityCenter.UpdateWhenCurrentLocation)),
            prefix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(WatchRestoration)),
            postfix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(RunFinale)));
        harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.TryGetLocationEvents)), prefix: null,
            postfix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(PersonalCelebration)));
        harmony.Patch(AccessTools.Method(typeof(Utility), nameof(Utility.HasAnyPlayerSeenEvent)),
            prefix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(SharedCelebration)));
        harmony.Patch(AccessTools.Method(typeof(Event), nameof(Event.CheckPrecondition)),
            prefix: new HarmonyMethod(typeof(CommunityCenterFinale), nameof(CheckJojaCompletion)));
    }

    /// <summary>
    /// True only on a client standing in this center whose room owner is the current
    /// PersonalProgress owner.
    /// </summary>
    private static bool IsOwnRoom(CommunityCenter center) =>
        Game1.currentLocation == center && Game1.IsClient
        && PersonalProgress.Current is { } runtime
        && ProgressRoomPatches.RoomOwner(center) == runtime.Owner;

    private static void RecordCompletion(CommunityCenter __instance) {
        if (!IsOwnRoom(__instance) || !__instance.areAllAreasComplete())
            return;
        Game1.player.mailReceived.Add("ccIsComplete");
        PersonalProgress.Flush(Game1.player);
    }

    /// <summary>
    /// Returns false, which skips the star fetch, only when personal progress is on and the
    /// location is a private CommunityCenter with every area complete.
    /// </summary>
    private static bool AllowStarDelivery(GameLocation location) =>
        !PersonalProgress.Enabled || location is not CommunityCenter center || !ProgressLocations.IsPrivate(center)
        || !center.areAllAreasComplete();

    /// <summary>
    /// The three-underscore parameters inject the private fields restoreAreaTimer and
    /// _isWatchingJunimoGoodbye. __state records whether the goodbye was running in the player's
    /// own room before this update.
    /// </summary>
    private static void WatchRestoration(CommunityCenter __instance, int ___restoreAreaTimer, bool ____isWatchingJunimoGoodbye, out bool __state) =>
        __state = ___restoreAreaTimer > 0 && ____isWatchingJunimoGoodbye && IsOwnRoom(__instance);

    private static void RunFinale(CommunityCenter __instance, bool __state, int ___restoreAreaTimer, int ___restoreAreaIndex, ref bool ____isWatchingJunimoGoodbye) {
        // Continues only when the timer was positive before the update and is no longer positive
        // after it. Clearing the goodbye flag makes __state false on the next update, so the
        // finale starts once.
        if (!__state || ___restoreAreaTimer > 0) return;
        ____isWatchingJunimoGoodbye = false;
        Junimo? junimo = __instance.getJunimoForArea(___restoreAreaIndex);
        Game1.globalFadeToBlack(() => PlayFinale(junimo), 0.005f);
        Game1.freezeControls = true;
        Game1.flashAlpha = 1f;
    }

    private static void PersonalCelebration(GameLocation __instance, ref Dictionary<string, string>? events, ref bool __result) {
        if (!PersonalProgress.Enabled || __instance is not Town || events == null)
            return;
        bool privateRoom = Game1.IsClient && PersonalProgress.Current != null;
        var adjusted = new Dictionary<string, string>(events.Count, events.Comparer);
        foreach (var entry in events) {
            // conditions[0] is the event id, and the remaining entries are its preconditions.
            string[] conditions = Event.SplitPreconditions(entry.Key);
            if (conditions[0] is CelebrationId or JojaCelebrationId) {
                // Outside a private room, the celebration entries are left out of the list.
                if (!privateRoom)
                    continue;
                // Host checks are dropped and host mail checks become local ones, so 'id/H/Hn m'
                // becomes 'id/LocalMail m'. The broadcastEvent command is then stripped from the
                // event script.
                string condition = string.Join("/", conditions.Where(condition => condition is not ("H" or "IsHost")).Select(condition =>
                    condition.StartsWith("Hn ", StringComparison.Ordinal) ? "LocalMail " + condition[3..] :
                    condition.StartsWith("Hl ", StringComparison.Ordinal) ? "!LocalMail " + condition[3..] : condition));
                adjusted[condition] = entry.Value.Replace("/broadcastEvent/", "/", StringComparison.Ordinal);
            } else adjusted.Add(entry.Key, entry.Value);
        }
        events = adjusted;
        __result = adjusted.Count > 0;
    }
    private static bool CheckJojaCompletion(GameLocation location, string eventId, string precondition, ref bool __result) {
        if (eventId != JojaCelebrationId || location is not Town || precondition is not ("J" or "JojaBundlesDone") || !Game1.IsClient || PersonalProgress.Current is not { } runtime)
            return true;
        var mail = runtime.Owner.mailReceived;
        // Every project must be done one way or the other, and at least one through Joja unless
        // the owner has JojaMember. For example, all five cc flags without JojaMember give false,
        // while four cc flags plus jojaVault give true.
        __result = DevelopmentProjects.All(project => mail.Contains("cc" + project) || mail.Contains("joja" + project))
            && (mail.Contains("JojaMember") || DevelopmentProjects.Any(project => mail.Contains("joja" + project)));
        return false;
    }
    private static bool SharedCelebration(string eventId, ref bool __result) {
        if (!PersonalProgress.Enabled || eventId != CelebrationId)
            return true;
        // Only the master player's eventsSeen is consulted; other players' records are ignored for
        // this event.
        __result = Game1.MasterPlayer.eventsSeen.Contains(CelebrationId);
        return false;
    }
}
