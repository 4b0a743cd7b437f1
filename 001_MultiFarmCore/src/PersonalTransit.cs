/*
 * Makes checks of three community-center mail ids answer from the acting farmhand's own mail
 * instead of the host's. Install rewrites every NetHashSet<string>.Contains call in BusStop and
 * Mountain methods into HasReceived, prefixes the PLAYER_HAS_MAIL game state query with QueryMail,
 * and rewrites Contains in NPC.TryLoadSchedule into BusService. HasReceived and QueryMail redirect
 * only when PersonalProgress.Current gives a runtime. BusService works on the host instead,
 * counting the vault mail if any customized farmhand has it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;

namespace MultiFarm.Core;

public static class PersonalTransit
{
    public static bool IsTransitMail(string id) => id is "ccVault" or "ccBoilerRoom" or "ccCraftsRoom";

    public static bool HasReceived(NetHashSet<string> mail, string id)
    {
        // Only lookups on the host's own mailReceived set are redirected; any other set is checked
        // as it is.
        if (IsTransitMail(id) && PersonalProgress.Current is { } runtime && ReferenceEquals(mail, Game1.MasterPlayer.mailReceived))
            return runtime.Owner.mailReceived.Contains(id);
        return mail.Contains(id);
    }

    public static void Install(Harmony harmony)
    {
        MethodInfo contains = AccessTools.Method(typeof(NetHashSet<string>), nameof(NetHashSet<string>.Contains), new[] { typeof(string) });
        Type[] transitLocations = { typeof(BusStop), typeof(Mountain) };
        foreach (Type type in transitLocations)
        {
            // Methods without a body are skipped, since they have no instructions to read or
            // rewrite.
            foreach (var method in AccessTools.GetDeclaredMethods(type).Where(method => method.GetMethodBody() != null))
            {
                // Only methods whose instructions call Contains get the transpiler.
                if (PatchProcessor.GetOriginalInstructions(method).Any(code => code.Calls(contains)))
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(PersonalTransit), nameof(MailChecks)));
            }
        }
        harmony.Patch(AccessTools.Method(typeof(GameStateQuery.DefaultResolvers), nameof(GameStateQuery.DefaultResolvers.PLAYER_HAS_MAIL)), prefix: new HarmonyMethod(typeof(PersonalTransit), nameof(QueryMail)));
        harmony.Patch(AccessTools.Method(typeof(NPC), nameof(NPC.TryLoadSchedule), Type.EmptyTypes), transpiler: new HarmonyMethod(typeof(PersonalTransit), nameof(DriverSchedule)));
    }

    public static bool BusService(NetHashSet<string> mail, string id)
    {
        if (id == "ccVault" && PersonalProgress.Enabled && Game1.IsMasterGame && ReferenceEquals(mail, Game1.MasterPlayer.mailReceived))
            return mail.Contains(id) || Game1.getAllFarmhands().Any(farmer => farmer.isCustomized.Value && farmer.mailReceived.Contains(id));
        return mail.Contains(id);
    }

    private static IEnumerable<CodeInstruction> DriverSchedule(IEnumerable<CodeInstruction> source)
    {
        MethodInfo contains = AccessTools.Method(typeof(NetHashSet<string>), nameof(NetHashSet<string>.Contains), new[] { typeof(string) });
        foreach (CodeInstruction instruction in source)
            yield return instruction.Calls(contains)
                ? new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(PersonalTransit), nameof(BusService)) }
                : instruction;
    }

    private static IEnumerable<CodeInstruction> MailChecks(IEnumerable<CodeInstruction> source)
    {
        MethodInfo contains = AccessTools.Method(typeof(NetHashSet<string>), nameof(NetHashSet<string>.Contains), new[] { typeof(string) });
        foreach (CodeInstruction instruction in source)
            yield return instruction.Calls(contains)
                ? new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(PersonalTransit), nameof(HasReceived)) }
                : instruction;
    }

    private static bool QueryMail(string[] query, ref bool __result)
    {
        // query[2] is the mail id; anything other than the three ids, or no current runtime, runs
        // the original resolver.
        if (query.Length < 3 || !IsTransitMail(query[2]) || PersonalProgress.Current is not { } runtime) return true;
        // Only the Host, Any and All player selectors are redirected; other selectors run the
        // original.
        if (query[1] is not ("Host" or "Any" or "All")) return true;
        Farmer farmer = runtime.Owner;
        // The optional fourth argument picks which list to check and defaults to "any"; e.g.
        // "PLAYER_HAS_MAIL Host ccVault Received" checks the runtime owner's mailReceived.
        switch (query.Length > 3 ? query[3].ToLowerInvariant() : "any")
        {
            case "received": __result = farmer.mailReceived.Contains(query[2]); break;
            case "mailbox": __result = farmer.mailbox.Contains(query[2]); break;
            case "tomorrow": __result = farmer.mailForTomorrow.Contains(query[2]); break;
            case "any": __result = farmer.hasOrWillReceiveMail(query[2]); break;
            // An unrecognized list type falls back to the original resolver.
            default: return true;
        }
        return false;
    }
}
