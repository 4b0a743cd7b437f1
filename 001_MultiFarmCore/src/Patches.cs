/*
 * Harmony hooks that hand farm behavior to the personal farm a player owns, using Worlds,
 * Protocol, PersonalMail and PersonalShipping for lookups. The transpilers throw when the IL they
 * expect is absent, so a changed game method fails when it is patched instead of running
 * unchanged. The bool-returning hooks act as prefixes: false skips the game's method and sets
 * __result where there is one, and true leaves the case to the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Triggers;
using Object = StardewValley.Object;

namespace MultiFarm.Core;

internal static class Patches
{
    /// <summary>
    /// Every read of the static Game1.mailbox getter becomes ldarg.0 plus PersonalMail.VisibleMail,
    /// so argument 0 of the patched method must be a Farm. Copying the instruction keeps its
    /// labels.
    /// </summary>
    public static IEnumerable<CodeInstruction> MailMarker(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getter = AccessTools.PropertyGetter(
            typeof(Game1), nameof(Game1.mailbox));
        bool found = false;

        foreach (CodeInstruction instruction in instructions)
        {
            if (!instruction.Calls(getter))
            {
                yield return instruction;
                continue;
            }
            found = true;
            yield return new CodeInstruction(instruction)
            {
                opcode = OpCodes.Ldarg_0,
                operand = null,
            };
            yield return CodeInstruction.Call(
                typeof(PersonalMail), nameof(PersonalMail.VisibleMail));
        }

        // Throwing keeps Harmony from installing a patch that changes nothing.
        if (!found)
        {
            throw new InvalidOperationException(
                "Unsupported game: farm mail marker changed.");
        }
    }

    /// <summary>
    /// Adds back each personal farm in the list whose name the game does not already hold, so none
    /// is added twice. A blank map path falls back to Maps/Farm.
    /// </summary>
    public static void RestoreLocations(List<GameLocation> fromLocations)
    {
        foreach (GameLocation location in fromLocations.Where(
            Worlds.IsPersonal))
        {
            if (Game1.getLocationFromName(location.Name) != null)
            {
                continue;
            }
            Protocol.TryOwner(location.Name, out long owner);
            Farm farm = Worlds.Create(
                owner, string.IsNullOrWhiteSpace(location.mapPath.Value)
                    ? "Maps/Farm" : location.mapPath.Value);
            farm.reloadMap();
            Game1.locations.Add(farm);
        }
    }

    /// <summary>
    /// As a prefix, false skips the game's method on personal farms only.
    /// </summary>
    public static bool DefaultBuildings(Farm __instance) =>
        !Worlds.IsPersonal(__instance);

    /// <summary>
    /// Makes two edits and requires both. After readObjectFull&lt;GameLocation&gt;, whose result
    /// must go to local 1, the root is duplicated into AcceptIncoming. The expression
    /// (Game1.locationRequest != null) | local0 becomes a call to ShouldEnterIncomingLocation with
    /// local 1 as the root.
    /// </summary>
    public static IEnumerable<CodeInstruction> RegisterIncomingLocation(
        IEnumerable<CodeInstruction> instructions)
    {
        // Buffered so matching can look back four instructions and ahead one.
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo requestField = AccessTools.Field(
            typeof(Game1), nameof(Game1.locationRequest));
        bool registered = false;
        bool matched = false;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            bool requestCheck = instruction.opcode == OpCodes.Or && i >= 4 &&
                code[i - 4].LoadsField(requestField) &&
                code[i - 3].opcode == OpCodes.Ldnull &&
                code[i - 2].opcode == OpCodes.Cgt_Un &&
                code[i - 1].opcode == OpCodes.Ldloc_0;
            if (requestCheck)
            {
                matched = true;
                // The or is replaced: its two bools stay on the stack, ldloc.1 adds the root, and
                // the call leaves one bool, as the or did.
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Ldloc_1,
                    operand = null,
                };
                yield return CodeInstruction.Call(
                    typeof(Patches), nameof(ShouldEnterIncomingLocation));
                continue;
            }

            yield return instruction;
            if (instruction.operand is MethodInfo method &&
                method.Name == nameof(Game1.readObjectFull) &&
                method.IsGenericMethod &&
                method.GetGenericArguments().SequenceEqual(
                    new[] { typeof(GameLocation) }))
            {
                if (i + 1 >= code.Count ||
                    code[i + 1].opcode != OpCodes.Stloc_1)
                {
                    throw new InvalidOperationException(
                        "Unsupported game: incoming location root local " +
                        "changed.");
                }
                registered = true;
                // Dup leaves one copy for the following stloc.1.
                yield return new CodeInstruction(OpCodes.Dup);
                yield return CodeInstruction.Call(
                    typeof(Patches), nameof(AcceptIncoming));
            }
        }

        if (!registered || !matched)
        {
            throw new InvalidOperationException(
                "Unsupported game: location introduction method changed.");
        }
    }

    public static void AcceptIncoming(
        Netcode.NetRoot<GameLocation> root) =>
        Worlds.AcceptIncoming(root);

    /// <summary>
    /// A forced entry always passes; otherwise the pending request must name the root, match it
    /// through IsRequestFor, or name a building inside it.
    /// </summary>
    public static bool ShouldEnterIncomingLocation(
        bool hasRequest, bool forceCurrent,
        Netcode.NetRoot<GameLocation> root)
    {
        if (forceCurrent)
        {
            return true;
        }
        return hasRequest && Game1.locationRequest is { } request &&
            (request.Name == root.Value.NameOrUniqueName ||
             request.IsRequestFor(root.Value) ||
             Game1.findStructure(root.Value, request.Name) != null);
    }

    public static bool MainHouse(Farm __instance, ref Building? __result)
    {
        if (!Worlds.IsPersonal(__instance))
        {
            return true;
        }
        __result = Worlds.House(__instance);
        return false;
    }

    /// <summary>
    /// With a shared wallet, players on personal farms all ship into the main farm's bin.
    /// </summary>
    public static bool ShippingBin(
        Farm __instance, Farmer who, ref IInventory? __result)
    {
        if (!Worlds.IsPersonal(__instance))
        {
            return true;
        }
        __result = Game1.player.team.useSeparateWallets.Value
            ? PersonalShipping.Inventory(who)
            : Game1.getFarm().getShippingBin(who);
        return false;
    }

    public static void RecordShipment(Item i, Farmer who) =>
        PersonalShipping.RecordLast(i, who);

    /// <summary>
    /// ___farm is the instance's private field, injected by Harmony; only a successful shipment is
    /// recorded.
    /// </summary>
    public static void RecordQuickShipment(bool __result, Farm? ___farm)
    {
        if (__result && ___farm != null)
        {
            PersonalShipping.RecordLast(___farm.lastItemShipped,
                Game1.player);
        }
    }

    /// <summary>
    /// For a shipping-bin menu, a lastItemShipped that is missing from the local player's own bin
    /// is cleared.
    /// </summary>
    public static void GuardShipmentRecovery(ItemGrabMenu __instance)
    {
        if (__instance.shippingBin)
        {
            PersonalShipping.SanitizeLast();
        }
    }

    /// <summary>
    /// Runs the original unless the host's modData holds PrivateEconomy = "1". A missing host or
    /// key also passes, since null != true.
    /// </summary>
    public static bool BlockMoneyTransfer()
    {
        Farmer? master = Game1.MasterPlayer;
        if (master?.modData.TryGetValue(
            "MultiFarm.Core/PrivateEconomy", out string? value) != true ||
            value != "1")
        {
            return true;
        }
        Game1.exitActiveMenu();
        Game1.addHUDMessage(new HUDMessage(
            "Money transfers are disabled on this personal-wallet server.", 3));
        return false;
    }

    /// <summary>Routes a farm request to the player's own farm.</summary>
    public static void ReturnToOwnFarm(
        ref LocationRequest locationRequest, ref int tileX, ref int tileY)
    {
        // Only "Farm" requests are redirected, and only once a world is loaded.
        if (locationRequest.Name != "Farm" || Game1.player == null ||
            !StardewModdingAPI.Context.IsWorldReady)
        {
            return;
        }
        Farm? farm = Worlds.Find(Game1.player.UniqueMultiplayerID);
        if (farm == null)
        {
            return;
        }
        string? current = Game1.currentLocation?.Name;
        // Leaving the farmhouse keeps the request as it is.
        if (current == "FarmHouse")
        {
            return;
        }
        locationRequest = Game1.getLocationRequest(farm.Name);
        // From these three locations the caller's tile is kept; from anywhere else the player
        // lands at Worlds.Arrival.
        if (current is "BusStop" or "Forest" or "Backwoods")
        {
            return;
        }
        Microsoft.Xna.Framework.Point point = Worlds.Arrival(farm);
        tileX = point.X;
        tileY = point.Y;
    }
}
