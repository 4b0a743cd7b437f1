/*
 * Makes the game's overnight new-season setup run when this mod changes the season on a day other
 * than the 1st. A NewDay prefix records the season before the night. A transpiler on the
 * _newDayAfterFade enumerator replaces the dayOfMonth load, which sits beside constant 1 ahead of
 * the OnNewSeason call, with a call to DayForRefresh.
 */
using HarmonyLib;
using StardewValley;
using System.Reflection.Emit;

namespace MultiFarm.Core;

public static class SeasonPresentation
{
    private static Season? previous;

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Game1), nameof(Game1.NewDay)), new HarmonyMethod(typeof(SeasonPresentation), nameof(Begin)));
        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Game1), "_newDayAfterFade")),
            transpiler: new HarmonyMethod(typeof(SeasonPresentation), nameof(RefreshCondition)));
    }

    private static void Begin() => previous = Game1.season;

    private static int DayForRefresh()
    {
        // The real day is returned when no season was recorded, the season is unchanged, or the
        // master player lacks the state key, so the game's own behaviour is left unchanged.
        if (previous is not { } before || before == Game1.season || Game1.MasterPlayer?.modData.ContainsKey(SeasonCycleState.Key) != true) return Game1.dayOfMonth;
        return 1;
    }

    public static IEnumerable<CodeInstruction> RefreshCondition(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var update = AccessTools.Method(typeof(Game1), nameof(Game1.OnNewSeason));
        var index = code.FindIndex(i => i.Calls(update));
        // Patching is refused when the expected instruction shape is missing, rather than
        // rewriting the wrong instruction.
        if (index < 3 || !code[index - 3].LoadsField(AccessTools.Field(typeof(Game1), nameof(Game1.dayOfMonth)), false) ||
            !code[index - 2].LoadsConstant(1)) throw new InvalidOperationException("Unsupported game: overnight seasonal initialization changed.");
        // A static field load becomes an argument-free static call; both push one int, so the
        // stack stays balanced.
        code[index - 3].opcode = OpCodes.Call;
        code[index - 3].operand = AccessTools.Method(typeof(SeasonPresentation), nameof(DayForRefresh));
        return code;
    }
}
