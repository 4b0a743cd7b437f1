/*
 * Creates, finds and registers personal farms, which are Farm locations whose names
 * Protocol.TryOwner accepts. AcceptIncoming adds a received personal farm to Game1.locations only
 * when no location of that name exists, which avoids duplicates. Arrival chooses where a player
 * appears on a farm.
 */
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using System.Globalization;

namespace MultiFarm.Core;

public static class Worlds
{
    public static void AcceptIncoming(NetRoot<GameLocation> root)
    {
        ProgressLocations.AcceptIncoming(root);
        // The lookup is flushed after adding the farm so that later name lookups, including Find,
        // see it.
        if (IsPersonal(root.Value) && Game1.getLocationFromName(root.Value.Name) is null)
        { Game1.locations.Add(root.Value); Game1.flushLocationLookup(); }
    }

    public static bool IsPersonal(GameLocation? location) =>
        location is Farm && Protocol.TryOwner(location.Name!, out _);

    public static Farm? Find(long owner) => Game1.getLocationFromName(Protocol.FarmName(owner)) as Farm;

    public static IEnumerable<Farm> All => Game1.locations.OfType<Farm>().Where(IsPersonal);

    /// <summary>
    /// The house is the first building whose interior is a Cabin.
    /// </summary>
    public static Building? House(Farm farm) => farm.buildings.FirstOrDefault(b => b.GetIndoors() is Cabin);

    public static Farm Create(long owner, string mapPath = "Maps/Farm")
    {
        var farm = new Farm(mapPath, Protocol.FarmName(owner)) { IsFarm = true, IsOutdoors = true };
        farm.isAlwaysActive.Value = true;
        farm.modData[Protocol.OwnerKey] = owner.ToString(CultureInfo.InvariantCulture);
        farm.modData[Protocol.SchemaKey] = "1";
        return farm;
    }

    public static Point Arrival(Farm farm)
    {
        var house = House(farm);
        // The player arrives one tile below the house door, for example at (12,9) for a house at
        // (10,5) with its door at (2,3); a farm with no cabin uses tile (64,16).
        return house is null ? new(64, 16) : new(house.tileX.Value + house.humanDoor.X, house.tileY.Value + house.humanDoor.Y + 1);
    }
}

public enum TravelKind { Catalog, OwnFarm, Home, Visit, Town }
