/*
 * Tracks the last shipped item for players with separate wallets, checked against each seller's
 * personal bin and stored in the main farm's lastItemShipped.
 */
using System.Linq;
using StardewValley;
using StardewValley.Inventories;

namespace MultiFarm.Core;

public static class PersonalShipping
{
    public static IInventory Inventory(Farmer seller) =>
        seller.personalShippingBin.Value;

    public static void RecordLast(Item? item, Farmer who)
    {
        // Recorded only for the local player with separate wallets, and only if that exact item
        // object is in their bin.
        if (who != Game1.player || !who.team.useSeparateWallets.Value ||
            item == null || !Inventory(who).Any(value => value == item))
        {
            return;
        }
        Game1.getFarm().lastItemShipped = item;
    }

    public static void SanitizeLast()
    {
        if (Game1.player == null ||
            !Game1.player.team.useSeparateWallets.Value ||
            Game1.getFarm() is not { } farm)
        {
            return;
        }
        // Clears an item that is not found by reference in the local player's own bin.
        if (farm.lastItemShipped != null &&
            !Inventory(Game1.player).Any(
                item => item == farm.lastItemShipped))
        {
            farm.lastItemShipped = null;
        }
    }
}
