/*
 * When PersonalProgress is enabled, each personal farm gets its own greenhouse gate: only the
 * farm's owner may enter, and only once that farm's greenhouseUnlocked flag is set. The transpiler
 * keeps the host's mail from unlocking greenhouses on those farms in Farm.resetSharedState.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.GameData.Locations;

namespace MultiFarm.Core;

public static class PersonalGreenhouse
{
    public const string InteriorPrefix = "MultiFarm_Greenhouse_";

    public static string InteriorName(long owner) =>
        InteriorPrefix + Protocol.FarmName(owner);

    public static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(
                typeof(Farm), nameof(Farm.resetSharedState)),
            transpiler: new HarmonyMethod(
                typeof(PersonalGreenhouse), nameof(UseFarmCompletion)));
        harmony.Patch(
            AccessTools.Method(typeof(GreenhouseBuilding),
                nameof(GreenhouseBuilding.OnUseHumanDoor)),
            prefix: new HarmonyMethod(
                typeof(PersonalGreenhouse), nameof(Door)));
    }

    /// <summary>
    /// Prefix that always skips the original on a personal farm. A failed owner lookup, another
    /// player or a locked greenhouse shows the ruins dialogue and refuses entry.
    /// </summary>
    private static bool Door(
        GreenhouseBuilding __instance, Farmer who, ref bool __result)
    {
        if (!PersonalProgress.Enabled ||
            __instance.GetParentLocation() is not Farm farm ||
            !Worlds.IsPersonal(farm))
        {
            return true;
        }
        __result = Protocol.TryOwner(farm.Name, out long owner) &&
            owner == who.UniqueMultiplayerID && farm.greenhouseUnlocked.Value;
        if (!__result)
        {
            Game1.drawObjectDialogue(Game1.content.LoadString(
                "Strings\\Locations:Farm_GreenhouseRuins"));
        }
        return false;
    }

    /// <summary>
    /// Always false for a personal farm under personal progress; otherwise the vanilla host mail
    /// check decides.
    /// </summary>
    public static bool CanUnlock(string mail, Farm farm) =>
        !(PersonalProgress.Enabled && Worlds.IsPersonal(farm)) &&
            Utility.doesMasterPlayerHaveMailReceivedButNotMailForTomorrow(mail);

    /// <summary>
    /// Each call to the vanilla mail check keeps its mail argument on the stack and gains ldarg.0,
    /// the Farm, for CanUnlock. When no call is found, the method is left as it was.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseFarmCompletion(
        IEnumerable<CodeInstruction> source)
    {
        var vanilla = AccessTools.Method(typeof(Utility),
            nameof(Utility.doesMasterPlayerHaveMailReceivedButNotMailForTomorrow));
        foreach (CodeInstruction instruction in source)
        {
            if (!instruction.Calls(vanilla))
            {
                yield return instruction;
                continue;
            }
            yield return new CodeInstruction(instruction) {
                opcode = OpCodes.Ldarg_0, operand = null };
            yield return CodeInstruction.Call(
                typeof(PersonalGreenhouse), nameof(CanUnlock));
        }
    }
}
