/*
 * Refuses cabin construction while the master player's modData holds PolicyKey, by prefixing both
 * GameLocation.buildStructure overloads and, when requested, the carpenter menu's validity check.
 * Each prefix returns true to let the game method run unchanged, or sets a false result and
 * returns false to skip it. Code that must place a cabin itself opens an AllowRegistration scope,
 * which lifts the block on both build paths but not on the menu.
 */
using HarmonyLib;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;

namespace MultiFarm.Core;

/// <summary>
/// Blocks the game paths that construct a cabin while the host has enabled the policy.
/// </summary>
public static class CabinConstruction {
    public const string PolicyKey = "MultiFarm.Core/BlockCabinConstruction";
    /// <summary>
    /// Count of open AllowRegistration scopes. Scopes can nest: with two open the count is 2, and
    /// construction stays permitted until both are disposed.
    /// </summary>
    private static int registrationDepth;

    public static bool Enabled => Game1.MasterPlayer?.modData.ContainsKey(PolicyKey) == true;

    /// <summary>
    /// Matches by type id, or by the class named before the first comma of IndoorMapType. For
    /// example, 'StardewValley.Locations.Cabin, Stardew Valley' matches, because
    /// typeof(Cabin).FullName is the trimmed part before the comma.
    /// </summary>
    public static bool IsCabin(string typeId, BuildingData data) => typeId == "Cabin"
        || data?.IndoorMapType?.Split(',')[0].Trim() == typeof(Cabin).FullName;

    /// <summary>
    /// Also reads the TargetValue of the indoors and buildingType net fields while NeedsTick is
    /// set, so a cabin is still recognised while its synced fields have not settled.
    /// </summary>
    public static bool IsCabin(Building building) {
        if (building.GetIndoors() is Cabin || building.indoors.NeedsTick && building.indoors.TargetValue is Cabin
            || IsCabin(building.buildingType.Value, building.GetData()))
            return true;
        if (!building.buildingType.NeedsTick)
            return false;
        var typeId = building.buildingType.TargetValue;
        Building.TryGetData(typeId, out BuildingData data);
        return IsCabin(typeId, data);
    }

    /// <summary>Permits cabin construction while the returned scope is not disposed.</summary>
    public static IDisposable AllowRegistration() {
        ++registrationDepth;
        return new RegistrationScope();
    }

    private sealed class RegistrationScope : IDisposable {
        private bool disposed;
        /// <summary>
        /// The disposed flag makes a second Dispose a no-op, so one scope can never decrement the
        /// depth twice.
        /// </summary>
        public void Dispose() {
            if (disposed)
                return;
            --registrationDepth;
            disposed = true;
        }
    }

    public static void Install(Harmony harmony, bool includeMenu) {
        harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.buildStructure), new[] {
            typeof(string), typeof(BuildingData), typeof(Microsoft.Xna.Framework.Vector2), typeof(Farmer), typeof(Building).MakeByRefType(), typeof(bool), typeof(bool)
        }), prefix: new HarmonyMethod(typeof(CabinConstruction), nameof(BuildByType)));
        harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.buildStructure), new[] {
            typeof(Building), typeof(Microsoft.Xna.Framework.Vector2), typeof(Farmer), typeof(bool)
        }), prefix: new HarmonyMethod(typeof(CabinConstruction), nameof(BuildInstance)));
        if (includeMenu)
            harmony.Patch(AccessTools.Method(typeof(CarpenterMenu), "IsValidBuildingForLocation"),
                prefix: new HarmonyMethod(typeof(CabinConstruction), nameof(MenuEntry)));
    }

    public static bool MenuEntry(string typeId, BuildingData data, ref bool __result) {
        if (!Enabled || !IsCabin(typeId, data))
            return true;
        __result = false;
        return false;
    }

    public static bool BuildByType(string typeId, BuildingData data, ref Building? constructed, ref bool __result) {
        if (!Enabled || registrationDepth > 0 || !IsCabin(typeId, data))
            return true;
        // A null constructed building and a false result tell the caller that nothing was built.
        constructed = null;
        __result = false;
        return false;
    }

    public static bool BuildInstance(Building building, ref bool __result) {
        // A building already listed in some location's buildings is let through, so only a new
        // cabin instance is refused.
        if (!Enabled || registrationDepth > 0 || !IsCabin(building)
            || Game1.locations.Any(location => location.buildings.Contains(building)))
            return true;
        __result = false;
        return false;
    }
}
