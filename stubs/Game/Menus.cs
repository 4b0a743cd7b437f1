/*
 * Stand-in of the game's menus, for building and running the mods outside the game: the menu base
 * class with its drawing helpers (plain filled boxes on the real graphics device), dialogue and
 * question boxes, inventory grids, the chest/shipping grab menu, the bundle and museum donation
 * menus, the carpenter check and the title and farmhand lobby screens.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.GameData.Buildings;

namespace StardewValley
{
    public sealed class Response(string responseKey, string responseText)
    {
        public readonly string responseKey = responseKey, responseText = responseText;
    }
}

namespace StardewValley.Menus
{
    public abstract class IClickableMenu
    {
        public int xPositionOnScreen, yPositionOnScreen, width, height;

        protected IClickableMenu() { }
        /// <summary>
        /// showUpperRightCloseButton is ignored in this stub, so no close button is made, unlike
        /// the game, which adds one in the upper right corner when it is true.
        /// </summary>
        protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
        {
            xPositionOnScreen = x;
            yPositionOnScreen = y;
            this.width = width;
            this.height = height;
        }

        public bool isWithinBounds(int x, int y) =>
            x >= xPositionOnScreen && y >= yPositionOnScreen && x < xPositionOnScreen + width && y < yPositionOnScreen + height;

        /// <summary>
        /// playSound is ignored in this stub and no sound plays on closing, unlike the game, which
        /// plays a closing sound when it is true.
        /// </summary>
        public void exitThisMenu(bool playSound = true)
        {
            cleanupBeforeExit();
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
        }

        protected virtual void cleanupBeforeExit() { }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void emergencyShutDown() { }
        public virtual void update(GameTime time) { }
        public virtual void receiveKeyPress(Keys key) { if (key == Keys.Escape) exitThisMenu(); }
        public virtual void receiveLeftClick(int x, int y, bool playSound = true) { }
        public virtual void receiveRightClick(int x, int y, bool playSound = true) { }
        public virtual void draw(SpriteBatch b) { }

        /// <summary>
        /// The color argument is ignored in this stub, which fills two fixed-colour rectangles,
        /// unlike the game, which draws the menu frame texture tinted by that colour.
        /// </summary>
        public static void drawTextureBox(SpriteBatch b, int x, int y, int width, int height, Color color)
        {
            b.Draw(Game1.staminaRect, new Rectangle(x, y, width, height), new Color(90, 50, 25));
            b.Draw(Game1.staminaRect, new Rectangle(x + 8, y + 8, width - 16, height - 16), new Color(250, 220, 160));
        }

        public static void drawHoverText(SpriteBatch b, string text, SpriteFont font)
        {
            Vector2 size = font.MeasureString(text);
            var at = new Vector2(Game1.getMouseX() + 32, Game1.getMouseY() + 32);
            drawTextureBox(b, (int)at.X, (int)at.Y, (int)size.X + 32, (int)size.Y + 32, Color.White);
            b.DrawString(font, text, at + new Vector2(16, 16), Color.Black);
        }

        /// <summary>
        /// This stub draws a plain 8 by 8 white square at the mouse, where the game draws its
        /// cursor sprite.
        /// </summary>
        public void drawMouse(SpriteBatch b) =>
            b.Draw(Game1.staminaRect, new Rectangle(Game1.getMouseX(), Game1.getMouseY(), 8, 8), Color.White);
    }

    public sealed class DialogueBox : IClickableMenu
    {
        public readonly string text;
        public readonly Response[] responses;

        public DialogueBox(string dialogue) : this(dialogue, []) { }
        public DialogueBox(string question, Response[] responses) : base(0, 0, 1200, 300)
        {
            text = question;
            this.responses = responses;
        }

        public bool isQuestion => responses.Length > 0;

        /// <summary>Hands the answer to the location that asked, then closes unless that opened another menu.</summary>
        public void answer(string responseKey)
        {
            Game1.currentLocation.afterQuestion?.Invoke(Game1.player, responseKey);
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
        }
    }

    /// <summary>Slots of 64 pixels, 12 to a row, from the menu's corner.</summary>
    public sealed class InventoryMenu(int x, int y, IList<Item?> actualInventory) : IClickableMenu(x, y, 12 * 64, 3 * 64)
    {
        public IList<Item?> actualInventory = actualInventory;

        public int getInventoryPositionOfClick(int x, int y) =>
            isWithinBounds(x, y) ? (y - yPositionOnScreen) / 64 * 12 + (x - xPositionOnScreen) / 64 : -1;
    }

    public sealed class ItemGrabMenu : IClickableMenu
    {
        public Item? heldItem;
        public bool shippingBin, showReceivingMenu = true;
        public object? context;
        public IClickableMenu ItemsToGrabMenu;

        public ItemGrabMenu(IList<Item?> inventory, object? context = null) : base(0, 0, 800, 600)
        {
            ItemsToGrabMenu = new InventoryMenu(0, 0, inventory);
            this.context = context;
        }

        public void initializeShippingBin() => shippingBin = true;

        /// <summary>Moves the clicked stack into the player's inventory; what does not fit stays.</summary>
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            var grab = (InventoryMenu)ItemsToGrabMenu;
            int index = grab.getInventoryPositionOfClick(x, y);
            if (index < 0 || index >= grab.actualInventory.Count || grab.actualInventory[index] is not Item item) return;
            grab.actualInventory[index] = Game1.player.addItemToInventory(item);
        }

        public override void receiveRightClick(int x, int y, bool playSound = true)
        {
            var grab = (InventoryMenu)ItemsToGrabMenu;
            int index = grab.getInventoryPositionOfClick(x, y);
            if (index < 0 || index >= grab.actualInventory.Count || grab.actualInventory[index] is not Item item) return;
            Item one = item.getOne();
            if (Game1.player.addItemToInventory(one) != null) return;
            if (--item.Stack == 0) grab.actualInventory[index] = null;
        }
    }

    /// <summary>The bundle menu: a click takes a stack from the inventory grid or puts the held one back.</summary>
    public sealed class JunimoNoteMenu : IClickableMenu
    {
        public Item? heldItem, partialDonationItem;
        public readonly List<Item> partialDonationComponents = [];
        public readonly InventoryMenu inventory;
        public readonly int bundleCount;

        /// <summary>
        /// fromGameMenu and area are ignored in this stub, unlike the game, which uses area to
        /// choose the community center room whose bundles are shown.
        /// </summary>
        public JunimoNoteMenu(bool fromGameMenu, int area = 1) : base(0, 0, 1280, 720)
        {
            inventory = new InventoryMenu(100, 500, Game1.player.Items);
            bundleCount = Game1.netWorldState.Value.Bundles.Count;
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            int index = inventory.getInventoryPositionOfClick(x, y);
            if (index < 0 || index >= Game1.player.Items.Count) return;
            if (heldItem == null) { heldItem = Game1.player.Items[index]; Game1.player.Items[index] = null; }
            else if (Game1.player.Items[index] == null) { Game1.player.Items[index] = heldItem; heldItem = null; }
        }
    }

    /// <summary>The museum arrangement menu: lifts pieces off donation tiles and places held items on free ones.</summary>
    public sealed class MuseumMenu : IClickableMenu
    {
        public Item? heldItem;
        private bool holdingMuseumPiece;
        public readonly InventoryMenu inventory;

        public MuseumMenu() : base(0, 0, 1280, 720) => inventory = new InventoryMenu(100, 500, Game1.player.Items);

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            int index = inventory.getInventoryPositionOfClick(x, y);
            if (index >= 0)
            {
                if (heldItem == null && index < Game1.player.Items.Count) { heldItem = Game1.player.Items[index]; Game1.player.Items[index] = null; }
                return;
            }
            var tile = new Vector2((x + Game1.viewport.X) / Game1.tileSize, (y + Game1.viewport.Y) / Game1.tileSize);
            var pieces = Game1.netWorldState.Value.MuseumPieces;
            if (heldItem == null && pieces.TryGetValue(tile, out string? piece))
            {
                pieces.Remove(tile);
                heldItem = ItemRegistry.Create(piece);
                holdingMuseumPiece = true;
            }
            else if (heldItem != null && Game1.currentLocation is Locations.LibraryMuseum museum &&
                     museum.isTileSuitableForMuseumPiece((int)tile.X, (int)tile.Y))
            {
                pieces.Add(tile, heldItem.ItemId);
                heldItem = null;
                holdingMuseumPiece = false;
            }
        }
    }

    public sealed class JojaCDMenu() : IClickableMenu(0, 0, 1280, 720)
    {
        public bool isPurchasedByHost(int area) => Game1.MasterPlayer.mailReceived.Contains("jojaArea" + area);
    }

    public sealed class CarpenterMenu() : IClickableMenu(0, 0, 1280, 720)
    {
        private bool IsValidBuildingForLocation(string typeId, BuildingData data, GameLocation targetLocation) =>
            data != null && targetLocation.IsFarm;

        public bool CanBuild(string typeId, GameLocation targetLocation) =>
            Buildings.Building.TryGetData(typeId, out BuildingData data) && IsValidBuildingForLocation(typeId, data, targetLocation);
    }

    public sealed class TitleMenu() : IClickableMenu(0, 0, 1280, 720)
    {
        public static IClickableMenu? subMenu;
    }

    public sealed class FarmhandMenu(Network.Client? client) : IClickableMenu(0, 0, 1280, 720)
    {
        public Network.Client? client = client;
        private string getStatusText() => client?.connectionMessage ?? "Connecting to online game...";
        public string StatusText => getStatusText();
    }
}
