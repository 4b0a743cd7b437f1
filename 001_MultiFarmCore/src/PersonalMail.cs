/*
 * Points each player's mailbox at the house on their own personal farm. VisibleMail, called
 * through MailMarker in Patches, hides mail on farms the local player does not own.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewObject = StardewValley.Object;

namespace MultiFarm.Core;

public static class PersonalMail
{
    /// <summary>
    /// The house's mailbox is used only when its interior is a cabin owned by this farmer and named
    /// as their homeLocation; otherwise the game decides.
    /// </summary>
    public static bool FarmerPosition(
        Farmer __instance, ref Point __result)
    {
        Farm? farm = Worlds.Find(__instance.UniqueMultiplayerID);
        Building? house = farm == null ? null : Worlds.House(farm);
        if (house?.GetIndoors() is not Cabin cabin ||
            cabin.OwnerId != __instance.UniqueMultiplayerID ||
            !house.HasIndoorsName(__instance.homeLocation.Value))
        {
            return true;
        }
        __result = house.getMailboxPosition();
        return false;
    }

    public static bool FarmPosition(
        Farm __instance, ref Point __result)
    {
        if (!Worlds.IsPersonal(__instance) ||
            Worlds.House(__instance) is not { } house)
        {
            return true;
        }
        __result = house.getMailboxPosition();
        return false;
    }

    /// <summary>
    /// A player with no personal farm sees the real mailbox on every farm.
    /// </summary>
    public static IList<string> VisibleMail(Farm farm)
    {
        Farm? home = Worlds.Find(Game1.player.UniqueMultiplayerID);
        return home == null || farm.Name == home.Name
            ? Game1.mailbox : Array.Empty<string>();
    }
}
