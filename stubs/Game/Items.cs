/*
 * Stand-in of the game's items, for building and running the mods outside the game: stackable
 * objects with an id and quality, an item registry that creates them by qualified id, inventories,
 * chests and the save serializer. Plain state only; drawing paints a coloured square.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Characters;

namespace StardewValley
{
    public enum StackDrawType { Hide, Draw, HideButShowQuality, Draw_OneInclusive }

    [XmlInclude(typeof(Object))]
    public abstract class Item
    {
        public string ItemId { get; set; } = "";
        public int Stack { get; set; } = 1;
        public int Quality { get; set; }
        [XmlIgnore] public ModDataDictionary modData { get; } = new();
        [XmlIgnore] public GameLocation? Location { get; set; }
        public virtual string TypeDefinitionId => "(O)";
        public string QualifiedItemId => TypeDefinitionId + ItemId;
        public virtual string DisplayName => ItemRegistry.Names.GetValueOrDefault(QualifiedItemId, ItemId);
        public abstract Item getOne();
        public virtual int maximumStackSize() => 999;
        public virtual bool canBeTrashed() => true;
        public bool canStackWith(Item other) => other.QualifiedItemId == QualifiedItemId && other.Quality == Quality && other.GetType() == GetType();

        public void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize) =>
            drawInMenu(spriteBatch, location, scaleSize, 1f, 0.9f, StackDrawType.Draw, Color.White, true);

        public void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth) =>
            drawInMenu(spriteBatch, location, scaleSize, transparency, layerDepth, StackDrawType.Draw, Color.White, true);

        public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth,
            StackDrawType drawStackNumber, Color color, bool drawShadow)
        {
            int size = (int)(64 * scaleSize);
            var tint = new Color((uint)QualifiedItemId.GetHashCode() | 0xFF000000u) * transparency;
            spriteBatch.Draw(Game1.staminaRect, new Rectangle((int)location.X + 8, (int)location.Y + 8, size - 16, size - 16), tint);
        }
    }

    public class Object : Item
    {
        public readonly NetBool bigCraftable = new(), questItem = new();
        public readonly NetRef<Object> heldObject = new();
        public readonly NetString preservedParentSheetIndex = new();
        public Object() { }
        public Object(string itemId, int initialStack, int quality = 0) { ItemId = itemId; Stack = initialStack; Quality = quality; }
        public override Item getOne() => new Object(ItemId, 1, Quality);
    }

    /// <summary>Creates items by qualified id, e.g. "(O)24"; the (O) type prefix is the only one known.</summary>
    public static class ItemRegistry
    {
        public static readonly Dictionary<string, string> Names = [];
        /// <summary>
        /// Every id becomes an Object; another prefix such as (BC) is not stripped and stays in
        /// ItemId, while the game's registry builds the item type that the prefix names.
        /// </summary>
        public static Item Create(string itemId, int amount = 1, int quality = 0) =>
            new Object(itemId.StartsWith("(O)", StringComparison.Ordinal) ? itemId[3..] : itemId, amount, quality);
    }

    public static class SaveGame
    {
        /// <summary>
        /// Merges the saved locations into the live ones: each saved location's name finds its live
        /// twin, which takes the saved buildings and data.
        /// </summary>
        public static void loadDataToLocations(List<GameLocation> fromLocations)
        {
            foreach (GameLocation saved in fromLocations)
            {
                GameLocation? live = Game1.getLocationFromName(saved.name.Value!);
                if (live == null || live == saved) continue;
                foreach (var pair in saved.modData) live.modData[pair.Key] = pair.Value;
                foreach (var building in saved.buildings.Where(building => !live.buildings.Contains(building)))
                    live.buildings.Add(building);
            }
        }
    }
}

namespace StardewValley.Inventories
{
    public interface IInventory : IList<Item?>;

    public sealed class Inventory : List<Item?>, IInventory;
}

namespace StardewValley.Objects
{
    public sealed class Chest : Object
    {
        public readonly Inventories.Inventory Items = [];
    }
}

namespace StardewValley.SaveSerialization
{
    public static class SaveSerializer
    {
        private static readonly Dictionary<Type, XmlSerializer> Serializers = [];
        public static XmlSerializer GetSerializer(Type type)
        {
            lock (Serializers)
            {
                if (!Serializers.TryGetValue(type, out XmlSerializer? serializer))
                    Serializers[type] = serializer = new XmlSerializer(type);
                return serializer;
            }
        }
    }
}

namespace StardewValley.Characters
{
    public sealed class Pet : NPC;
    public sealed class Child : NPC;
    public sealed class Horse : NPC;

    public sealed class Junimo : NPC
    {
        public int whichArea;
        public bool fetchingStar, playedFinale;

        /// <summary>
        /// This only sets the flag, while the game's Junimo also walks back toward its hut.
        /// </summary>
        public void returnToJunimoHutToFetchStar(GameLocation location) => fetchingStar = true;

        private void finalCutscene()
        {
            playedFinale = true;
            Game1.freezeControls = false;
        }
    }
}
