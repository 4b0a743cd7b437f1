/*
 * Intercepts host disconnect messages that carry a recognized reason, and shows that reason to the
 * player instead of the game's usual lobby status or disconnect handling. Capture turns the
 * message into a Restriction, which is stored per client object. LobbyStatus and ReturnToTitle
 * look up that Restriction and replace the game's text with the output of Format. Install must run
 * first, because it sets the translations and applies all three patches.
 */
using HarmonyLib;
using MultiFarm.Core;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Network;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MultiFarm.Client;

internal static class ConnectionRestrictionNotice
{
    /// <summary>
    /// Keyed weakly on the client object, so an entry lives only as long as its client, and each
    /// client holds at most one restriction.
    /// </summary>
    private static readonly ConditionalWeakTable<StardewValley.Network.Client, Restriction> Restrictions = new();
    private static ITranslationHelper? translations;

    /// <summary>
    /// Capture sets only one of the two fields; Format checks the mod name first.
    /// </summary>
    private sealed record Restriction(DateTimeOffset? Until = null, string? ProhibitedMod = null);

    public static void Install(Harmony harmony, ITranslationHelper translator)
    {
        translations = translator;
        // Runs before the network client handles a disconnect, so the reason is stored before the
        // game reacts to it.
        harmony.Patch(
            AccessTools.Method(typeof(LidgrenClient), nameof(LidgrenClient.clientRemotelyDisconnected)),
            prefix: new HarmonyMethod(typeof(ConnectionRestrictionNotice), nameof(Capture)));
        harmony.Patch(
            AccessTools.Method(typeof(FarmhandMenu), "getStatusText"),
            prefix: new HarmonyMethod(typeof(ConnectionRestrictionNotice), nameof(LobbyStatus)));
        harmony.Patch(
            AccessTools.Method(typeof(Multiplayer), nameof(Multiplayer.clientRemotelyDisconnected)),
            prefix: new HarmonyMethod(typeof(ConnectionRestrictionNotice), nameof(ReturnToTitle)));
    }

    private static void Capture(LidgrenClient __instance, string message)
    {
        // The mod name must be 1 to 96 characters with no control characters. For example,
        // "MultiFarm.ModBlock.v1/Foo" stores "Foo"; anything else falls through to sleep-block
        // parsing.
        if (message.StartsWith(Protocol.ModDisconnectPrefix, StringComparison.Ordinal)
            && message[Protocol.ModDisconnectPrefix.Length..] is var mod
            && mod.Length is >= 1 and <= 96
            && !mod.Any(char.IsControl))
        {
            // Remove before Add, because ConditionalWeakTable.Add throws if the key is already
            // present.
            Restrictions.Remove(__instance);
            Restrictions.Add(__instance, new(ProhibitedMod: mod));
            return;
        }

        // NumberStyles.None rejects signs, spaces and separators. The upper bound is the last
        // second of year 9999, the largest value FromUnixTimeSeconds accepts.
        if (!message.StartsWith(Protocol.SleepDisconnectPrefix, StringComparison.Ordinal)
            || !long.TryParse(message.AsSpan(Protocol.SleepDisconnectPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out long unix)
            || unix is <= 0 or > 253402300799)
        {
            return;
        }

        var until = DateTimeOffset.FromUnixTimeSeconds(unix);
        // An end time more than 25 hours ahead is ignored, and any earlier entry stays in place.
        if (until > DateTimeOffset.UtcNow.AddHours(25))
            return;

        Restrictions.Remove(__instance);
        Restrictions.Add(__instance, new(Until: until));
    }

    /// <summary>
    /// Returning false skips the original getStatusText, so the restriction text is shown instead.
    /// </summary>
    private static bool LobbyStatus(FarmhandMenu __instance, ref string __result)
    {
        if (__instance.client is null || !Restrictions.TryGetValue(__instance.client, out Restriction? restriction))
            return true;

        __result = Format(restriction);
        return false;
    }

    private static bool ReturnToTitle(Multiplayer.DisconnectType disconnectType)
    {
        // Searches for the client in the running game, then in an open farmhand menu, then in a
        // farmhand menu nested as the title menu's sub-menu.
        var client = Game1.client
            ?? (Game1.activeClickableMenu as FarmhandMenu)?.client
            ?? (Game1.activeClickableMenu is TitleMenu ? (TitleMenu.subMenu as FarmhandMenu)?.client : null);
        if (client is null
            || !Game1.game1.IsMainInstance
            || !Restrictions.TryGetValue(client, out Restriction? restriction))
        {
            return true;
        }

        string text = Format(restriction);
        // Logs the disconnect, exits to the title screen and shows the text in a dialogue box;
        // returning false skips the game's own handler.
        Multiplayer.LogDisconnect(disconnectType);
        Game1.ExitToTitle(() =>
            TitleMenu.subMenu = new DialogueBox(Game1.parseText(text, Game1.dialogueFont, 800)));
        return false;
    }

    private static string Format(Restriction restriction)
    {
        if (restriction.ProhibitedMod is string mod)
            return translations?.Get("prohibited-mod", new { name = mod }).ToString() ?? $"Remove the prohibited mod: {mod}.";

        // Rounds the remaining time up, so 90 seconds left gives 2 minutes; a past end time clamps
        // to 0 and selects the expired message.
        int minutes = (int)Math.Ceiling(Math.Max(0, (restriction.Until.GetValueOrDefault() - DateTimeOffset.UtcNow).TotalMinutes));
        return translations?.Get(minutes > 0 ? "sleep-block-remaining" : "sleep-block-expired", new { minutes }).ToString()
            ?? (minutes <= 0 ? "The passout restriction expired. Try connecting again."
                : $"2 AM passout restriction. Try again in {minutes} min.");
    }
}
