/*
 * Stops player-entered text from being read as bracket codes by swapping ASCII square brackets for
 * fullwidth ones. Install escapes values at the username filter, the Name and displayName setters,
 * dialogue substitution of player strings and translation arguments. ValidFarmer and
 * SanitizeFarmer check and escape a farmer's three typed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;

namespace MultiFarm.Core;

public static class NameCodes
{
    /// <summary>
    /// Null gives the lifted comparison null &gt;= 0, which is false.
    /// </summary>
    public static bool ContainsCodeDelimiter(string? value) =>
        value?.IndexOfAny(new[] { '[', ']' }) >= 0;

    /// <summary>
    /// One character is swapped for one, so length is kept: "[Bob]" becomes "［Bob］".
    /// </summary>
    public static string Escape(string value) =>
        value.Replace('[', '［').Replace(']', '］');

    public static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(
                typeof(Utility), nameof(Utility.FilterUserName)),
            postfix: new HarmonyMethod(
                typeof(NameCodes), nameof(Filter)));
        harmony.Patch(
            AccessTools.PropertySetter(
                typeof(Character), nameof(Character.Name)),
            prefix: new HarmonyMethod(
                typeof(NameCodes), nameof(CharacterName)));
        harmony.Patch(
            AccessTools.PropertySetter(
                typeof(Character), nameof(Character.displayName)),
            prefix: new HarmonyMethod(
                typeof(NameCodes), nameof(CharacterName)));
        harmony.Patch(
            AccessTools.Method(
                typeof(Dialogue), nameof(Dialogue.ReplacePlayerEnteredStrings)),
            transpiler: new HarmonyMethod(
                typeof(NameCodes), nameof(Substitutions)));
        harmony.Patch(
            AccessTools.Method(typeof(Dialogue), nameof(Dialogue.FromTranslation),
                new[] { typeof(NPC), typeof(string), typeof(object[]) }),
            prefix: new HarmonyMethod(
                typeof(NameCodes), nameof(TranslationArguments)));
    }

    /// <summary>
    /// Postfix; a null result stays null.
    /// </summary>
    private static void Filter(ref string? __result)
    {
        if (__result != null)
        {
            __result = Escape(__result);
        }
    }

    /// <summary>
    /// Only farmers, farm animals, pets, children and horses are escaped; other NPC names stay as
    /// set.
    /// </summary>
    private static void CharacterName(Character __instance, ref string? value)
    {
        if (value != null && (
            __instance is Farmer or FarmAnimal or StardewValley.Characters.Pet or
                StardewValley.Characters.Child or StardewValley.Characters.Horse))
        {
            value = Escape(value);
        }
    }

    /// <summary>
    /// Each string.Replace(string, string) call becomes a static call to Replace. The receiver and
    /// its two arguments fit the three parameters, and callvirt turns into call. If none is found,
    /// it throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> Substitutions(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo replace = AccessTools.Method(typeof(string),
            nameof(string.Replace), new[] { typeof(string), typeof(string) });
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(replace))
            {
                count++;
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = AccessTools.Method(
                        typeof(NameCodes), nameof(Replace)),
                };
            }
            else
            {
                yield return instruction;
            }
        }
        if (count == 0)
        {
            throw new InvalidOperationException(
                "Dialogue substitutions were not found; name-code protection " +
                "cannot be installed.");
        }
    }

    /// <summary>
    /// Only the inserted value is escaped, so codes in the template text still work.
    /// </summary>
    public static string Replace(string text, string token, string? value) =>
        text.Replace(token, value == null ? null : Escape(value));

    /// <summary>
    /// Builds a new array with string arguments escaped and all others unchanged.
    /// </summary>
    private static void TranslationArguments(ref object?[]? substitutions)
    {
        if (substitutions == null)
        {
            return;
        }
        substitutions = substitutions.Select(value => value is string text
            ? (object)Escape(text) : value).ToArray();
    }

    /// <summary>
    /// A farmer passes only when none of the three fields holds a bracket.
    /// </summary>
    public static bool ValidFarmer(Farmer farmer) =>
        !ContainsCodeDelimiter(farmer.Name) &&
            !ContainsCodeDelimiter(farmer.farmName.Value) &&
            !ContainsCodeDelimiter(farmer.favoriteThing.Value);

    /// <summary>
    /// Null fields become empty strings.
    /// </summary>
    public static void SanitizeFarmer(Farmer farmer)
    {
        farmer.Name = Escape(farmer.Name ?? "");
        farmer.farmName.Value = Escape(farmer.farmName.Value ?? "");
        farmer.favoriteThing.Value = Escape(farmer.favoriteThing.Value ?? "");
    }
}
