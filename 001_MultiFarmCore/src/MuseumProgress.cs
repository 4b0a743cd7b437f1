/*
 * When PersonalProgress is enabled, one museum reward event, KeyPrerequisite, is tracked per
 * player instead of for the host. RunRewardAction marks it seen on the room owner. RequestFlag and
 * AllowFlag redirect or block the team flag request for it, and applyingOwnFlag lets the
 * redirected request through. FarmEvents adds the farm events that depend on it for a personal
 * farm's owner, and UseBookFinder reads the lost-book count with the querying player as actor.
 * Both transpilers need exactly one matching call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;
using StardewValley.Internal;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Network.NetEvents;
using StardewValley.Triggers;

namespace MultiFarm.Core;

public static class MuseumProgress
{
    private const string KeyPrerequisite = "295672";
    /// <summary>
    /// Per-thread, and set only while RequestFlag performs its own request, so AllowFlag lets that
    /// one pass.
    /// </summary>
    [ThreadStatic]
    private static bool applyingOwnFlag;

    public static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(LibraryMuseum),
                nameof(LibraryMuseum.AddNonItemRewards)),
            transpiler: new HarmonyMethod(
                typeof(MuseumProgress),
                nameof(RewardActions)));
        harmony.Patch(
            AccessTools.Method(typeof(GameLocation), nameof(
                GameLocation.TryGetLocationEvents)),
            postfix: new HarmonyMethod(typeof(MuseumProgress), nameof(
                FarmEvents)));
        harmony.Patch(
            AccessTools.Method(typeof(FarmerTeam),
                nameof(FarmerTeam.RequestSetSimpleFlag)),
            prefix: new HarmonyMethod(typeof(MuseumProgress),
                nameof(RequestFlag)));
        harmony.Patch(
            AccessTools.Method(typeof(SetSimpleFlagRequest),
                nameof(SetSimpleFlagRequest.PerformAction)),
            prefix: new HarmonyMethod(typeof(MuseumProgress),
                nameof(AllowFlag)));
        harmony.Patch(
            AccessTools.Method(typeof(StardewValley.Internal.ItemQueryResolver
                .DefaultResolvers), nameof(
                    ItemQueryResolver.DefaultResolvers.LOST_BOOK_OR_ITEM)),
            transpiler: new HarmonyMethod(typeof(MuseumProgress),
                nameof(UseBookFinder)));
    }

    private static bool IsKeyFlag(SimpleFlagType type, string id) =>
        type == SimpleFlagType.EventSeen && id == KeyPrerequisite;

    /// <summary>
    /// Prefix for the key flag. With no progress runtime, the request is dropped. Otherwise it is
    /// performed at once on the runtime owner, under that owner's ID, and the original is skipped.
    /// </summary>
    private static bool RequestFlag(
        SimpleFlagType flag, string flagId, bool flagState)
    {
        if (!PersonalProgress.Enabled || !IsKeyFlag(flag, flagId))
        {
            return true;
        }
        ProgressRuntime? runtime = PersonalProgress.Current;
        if (runtime == null)
        {
            return false;
        }
        // Restoring the old value in finally keeps the guard correct on re-entry or a throw.
        bool previous = applyingOwnFlag;
        applyingOwnFlag = true;
        try
        {
            new SetSimpleFlagRequest(
                flag, PlayerActionTarget.Current, flagId, flagState,
                runtime.Owner.UniqueMultiplayerID).PerformAction(runtime.Owner);
        }
        finally
        {
            applyingOwnFlag = previous;
        }
        return false;
    }

    /// <summary>
    /// Skips a key-flag request unless RequestFlag issued it or personal progress is off.
    /// </summary>
    private static bool AllowFlag(SetSimpleFlagRequest __instance) =>
        applyingOwnFlag || !PersonalProgress.Enabled ||
            !IsKeyFlag(__instance.FlagType, __instance.FlagId);

    /// <summary>
    /// The NetWorldState is already on the stack for the getter; ldarg.2 adds the query context as
    /// the second argument of BooksFoundByQueryPlayer.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseBookFinder(
        IEnumerable<CodeInstruction> source)
    {
        MethodInfo getter = AccessTools.PropertyGetter(
            typeof(NetWorldState), nameof(NetWorldState.LostBooksFound));
        int count = 0;
        foreach (CodeInstruction instruction in source)
        {
            if (!instruction.Calls(getter))
            {
                yield return instruction;
                continue;
            }
            count++;
            yield return new CodeInstruction(instruction) {
                opcode = OpCodes.Ldarg_2, operand = null
            };
            yield return CodeInstruction.Call(typeof(MuseumProgress),
                nameof(BooksFoundByQueryPlayer));
        }
        if (count != 1)
        {
            throw new InvalidOperationException(
                "Unexpected lost book query layout.");
        }
    }

    /// <summary>
    /// The actor scope covers only this read and closes on return.
    /// </summary>
    public static int BooksFoundByQueryPlayer(
        NetWorldState state, StardewValley.Internal.ItemQueryContext context)
    {
        using var _ = PersonalProgress.UseActor(context.Player);
        return state.LostBooksFound;
    }

    /// <summary>
    /// The three TryRunAction arguments stay on the stack, and ldarg.0 and ldarg.3 append the
    /// museum and the rewarded farmer for RunRewardAction.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewardActions(
        IEnumerable<CodeInstruction> source)
    {
        MethodInfo original = AccessTools.Method(
            typeof(TriggerActionManager), nameof(TriggerActionManager.TryRunAction),
            new[] { typeof(string), typeof(string).MakeByRefType(),
                    typeof(Exception).MakeByRefType() });
        int count = 0;
        foreach (CodeInstruction instruction in source)
        {
            if (!instruction.Calls(original))
            {
                yield return instruction;
                continue;
            }
            count++;
            yield return new CodeInstruction(instruction)
            {
                opcode = OpCodes.Ldarg_0,
                operand = null,
            };
            yield return new CodeInstruction(OpCodes.Ldarg_3);
            yield return CodeInstruction.Call(
                typeof(MuseumProgress), nameof(RunRewardAction));
        }
        if (count != 1)
        {
            throw new InvalidOperationException(
                "Unexpected museum reward action layout.");
        }
    }

    /// <summary>
    /// Matches only when the room belongs to this player and the tokens are exactly MarkEventSeen,
    /// Host and the key ID. Extra spaces are dropped, so "MarkEventSeen  Host 295672" still
    /// matches. The event then goes into this player's eventsSeen instead of running the action.
    /// </summary>
    public static bool RunRewardAction(
        string action, out string? error, out Exception? exception,
        LibraryMuseum museum, Farmer player)
    {
        if (PersonalProgress.Enabled &&
            ProgressRoomPatches.RoomOwner(museum)?.UniqueMultiplayerID ==
                player.UniqueMultiplayerID &&
            action.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .SequenceEqual(new[] { "MarkEventSeen", "Host", KeyPrerequisite }))
        {
            player.eventsSeen.Add(KeyPrerequisite);
            error = null;
            exception = null;
            return true;
        }
        return TriggerActionManager.TryRunAction(action, out error, out exception);
    }

    /// <summary>
    /// Postfix that acts only on a personal farm whose owner is the current progress owner.
    /// </summary>
    private static void FarmEvents(
        GameLocation __instance, ref string assetName,
        ref Dictionary<string, string>? events, ref bool __result)
    {
        if (!PersonalProgress.Enabled ||
            !Worlds.IsPersonal(__instance) ||
            !Protocol.TryOwner(__instance.NameOrUniqueName, out long owner) ||
            PersonalProgress.Current?.Owner.UniqueMultiplayerID != owner)
        {
            return;
        }
        // With no events loaded, the asset name points at the file these entries come from.
        if (events == null || events.Count == 0)
        {
            assetName = "Data\\Events\\Farm";
        }
        // Copied so new entries are not written into the dictionary passed in.
        events = events == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(events);
        foreach (KeyValuePair<string, string> pair in
            Game1.content.Load<Dictionary<string, string>>(
                "Data\\Events\\Farm"))
        {
            // Keeps keys whose first segment is 66 and that include "e <key ID>". H segments are
            // dropped and /broadcastEvent/ is removed, so "66/e 295672/H" is stored as "66/e
            // 295672".
            string[] parts = pair.Key.Split('/');
            if (parts[0] != "66" || !parts.Contains("e " + KeyPrerequisite))
            {
                continue;
            }
            string condition = string.Join(
                '/', parts.Where(condition => condition != "H"));
            events[condition] = pair.Value.Replace(
                "/broadcastEvent/", "/");
        }
        // True whenever any event is now available.
        __result = events.Count > 0;
    }
}
