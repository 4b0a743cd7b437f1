/*
 * Defines the trade messages and a menu that shows one of three screens chosen by State.Action: a
 * paged player list for "list", the trade grid with both offers for "open", and an invite or
 * waiting screen for any other action. Each click becomes a packet through Submit, which carries
 * the current session and revision and then blocks further sends until Receive replaces the state
 * or ten seconds pass and the menu cancels itself. Clickable regions are rebuilt on every draw, so
 * a click only hits what was last drawn. Closing without Finish sends a cancel packet for the
 * session.
 */
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace MultiFarm.Client;

/// <summary>One side of a trade.</summary>
public sealed class TradeOffer
{
    /// <summary>
    /// -1 means no item is offered; gold can still be set.
    /// </summary>
    public int Slot { get; set; } = -1;
    public int Count { get; set; }
    public int Gold { get; set; }
    public int Quality { get; set; }
    public string ItemId { get; set; } = "";
    /// <summary>Whether an item may be offered. Custom or modded stacks are blocked.</summary>
    public static bool Allowed(Item? item)
        => item is StardewValley.Object { bigCraftable.Value: false, questItem.Value: false } stack
           && stack.GetType() == typeof(StardewValley.Object)
           && stack.canBeTrashed() && stack.maximumStackSize() > 1 && stack.heldObject.Value is null
           && stack.modData.Count() == 0 && stack.preservedParentSheetIndex.Value is null
           && stack.Stack > 0 && stack.Stack <= stack.maximumStackSize();
}

/// <summary>
/// One message shape for every trade step; this menu reads Players and Names on the list screen,
/// Name and Peer on the invite screen, and the offers and acceptance flags on the trade screen.
/// </summary>
public sealed class TradePacket
{
    public const string Type = "TownTrade.v1";
    public string Action { get; set; } = "";
    public string Session { get; set; } = "";
    /// <summary>
    /// Echoed back unchanged by Submit with every action.
    /// </summary>
    public int Revision { get; set; }
    /// <summary>
    /// Outgoing "request" packets put the chosen player's id here; incoming packets show it as the
    /// partner's UID.
    /// </summary>
    public long Peer { get; set; }
    public long[] Players { get; set; } = [];
    public string[] Names { get; set; } = [];
    public string Name { get; set; } = "";
    public bool Accepted { get; set; }
    public bool PeerAccepted { get; set; }
    public TradeOffer Mine { get; set; } = new();
    public TradeOffer Theirs { get; set; } = new();
    public TradeOffer[] Slots { get; set; } = [];
    public string Notice { get; set; } = "";
}

/// <summary>
/// The menu is 744 by 544 and centred on the UI viewport.
/// </summary>
internal sealed class TradeMenu(TradePacket state, Action<TradePacket> send, Func<string, string> translate)
    : IClickableMenu((Game1.uiViewport.Width - 744) / 2, (Game1.uiViewport.Height - 544) / 2, 744, 544)
{
    /// <summary>
    /// timeOfDay is in game clock units, so 2600 is 2:00 AM; trading stops then, during events,
    /// warps, festivals and day changes.
    /// </summary>
    public static bool InTown
        => Context.IsWorldReady && Game1.currentLocation?.NameOrUniqueName == "Town"
           && Game1.currentLocation.currentEvent is null && !Game1.newDay
           && Game1.locationRequest is null && !Game1.isFestival() && Game1.timeOfDay < 2600;

    public TradePacket State { get; private set; } = state;

    private int page;
    /// <summary>
    /// Once set, Submit sends nothing more and cleanupBeforeExit skips the cancel packet.
    /// </summary>
    private bool finished;
    /// <summary>
    /// True from a Submit until the next Receive; it disables Submit and the accept button and
    /// starts the ten-second timeout.
    /// </summary>
    private bool waiting;
    private long sent;
    /// <summary>
    /// Gold change per click; cycles 1, 10, 100 up to 100,000 and then back to 1.
    /// </summary>
    private int step = 100;
    private string hover = "";
    /// <summary>
    /// Filled only by draw; clicks outside these regions do nothing.
    /// </summary>
    private readonly List<(Rectangle Region, Action Click)> buttons = [];

    public void Receive(TradePacket packet)
    {
        State = packet;
        waiting = false;
        // Clearing the buttons stops closures built from the old state from firing before the next
        // draw.
        buttons.Clear();
    }

    private void Submit(string action, long peer = 0, TradeOffer? offer = null)
    {
        if (waiting || finished) {
            return;
        }
        waiting = true;
        sent = Environment.TickCount64;
        send(new TradePacket
        {
            Action = action, Session = State.Session, Revision = State.Revision, Peer = peer,
            Mine = offer ?? new()
        });
    }

    /// <summary>
    /// finished is set before exiting so cleanupBeforeExit doesn't also send a cancel.
    /// </summary>
    public void Finish()
    {
        finished = true;
        exitThisMenu();
    }
    public void Cancel() => exitThisMenu();
    protected override void cleanupBeforeExit()
    {
        // No cancel is sent without a session.
        if (!finished && State.Session != "" && Context.IsWorldReady) {
            send(new TradePacket { Action = "cancel", Session = State.Session });
        }
        finished = true;
        base.cleanupBeforeExit();
    }
    public override void update(GameTime time)
    {
        // A reply more than 10,000 ms late closes the menu, which in turn sends a cancel.
        if (waiting && Environment.TickCount64 - sent > 10_000) {
            Cancel();
        }
    }
    public override void receiveKeyPress(Keys key)
    {
        if (key == Keys.Escape) {
            Cancel();
        }
    }
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Regions are checked in the order draw added them, and only the first hit runs.
        foreach (var (region, click) in buttons) {
            if (region.Contains(x, y)) {
                click();
                return;
            }
        }
    }

    /// <summary>
    /// The count is capped at the stack, e.g. +1 on 5 of a 5 stack stays 5, and -1 on 1 reaches 0,
    /// which sends a gold-only offer. A blocked item sends nothing at all.
    /// </summary>
    private void Offer(int slot, int count, int gold)
    {
        TradeOffer offer = new() { Gold = gold };
        if (slot >= 0 && count > 0) {
            Item item = Game1.player.Items[slot];
            if (!TradeOffer.Allowed(item)) {
                return;
            }
            offer.Slot = slot;
            offer.Count = Math.Min(count, item.Stack);
            offer.Quality = item.Quality;
            offer.ItemId = item.QualifiedItemId;
        }
        Submit("offer", 0, offer);
    }
    /// <summary>
    /// The sum is taken as a long before clamping to 0 and the player's money, e.g. 50 gold minus a
    /// step of 100 gives 0, and 1,150 plus 100 with 1,200 money gives 1,200.
    /// </summary>
    private void Gold(int delta)
    {
        TradeOffer mine = State.Mine;
        Offer(mine.Slot, mine.Count, (int)Math.Clamp((long)mine.Gold + delta, 0, Game1.player.Money));
    }

    public override void draw(SpriteBatch b)
    {
        buttons.Clear();
        hover = "";
        // Position is recomputed each frame so the menu stays centred if the viewport size
        // changes.
        int x = xPositionOnScreen = (Game1.uiViewport.Width - width) / 2;
        int y = yPositionOnScreen = (Game1.uiViewport.Height - height) / 2;
        int mx = Game1.getMouseX(), my = Game1.getMouseY();
        b.Draw(Game1.fadeToBlackRect, new Rectangle(0, 0, Game1.uiViewport.Width,
            Game1.uiViewport.Height), Color.Black * 0.55f);
        drawTextureBox(b, x, y, width, height, Color.White);
        void Text(string text, int left, int top, int max = 660, Color? tint = null)
        {
            // Text is shrunk to fit max width but never enlarged.
            float scale = Math.Min(1, max / Math.Max(1, Game1.smallFont.MeasureString(text).X));
            b.DrawString(Game1.smallFont, text, new Vector2(x + left, y + top), tint ?? Ink, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
        }
        void Button(string label, int left, int top, int w, Action click, bool enabled = true)
        {
            Rectangle area = new(x + left, y + top, w, 44);
            // Disabled buttons are drawn tan and never registered, so they can't be clicked.
            b.Draw(Game1.staminaRect, area, !enabled ? new Color(166, 136, 101) : area.Contains(mx, my) ? new Color(62, 134, 79) : Green);
            Vector2 size = Game1.smallFont.MeasureString(label);
            float scale = Math.Min(1, (w - 12) / Math.Max(1, size.X));
            Text(label, left + Math.Max(6, (w - (int)(size.X * scale)) / 2), top + (44 - (int)(size.Y * scale)) / 2, w - 12, Color.White);
            if (enabled) {
                buttons.Add((area, click));
            }
        }
        void Side(TradeOffer offer, int left, string label, bool accepted)
        {
            Text(label + (accepted ? "   · " + translate("trade-accepted") : "   · " + translate("trade-pending")), left, 77, 310, accepted ? Green : Ink);
            // The offered item is rebuilt from its id, count and quality only for display.
            Item? item = offer.Slot >= 0 ? ItemRegistry.Create(offer.ItemId, offer.Count, offer.Quality) : null;
            if (item is not null) {
                item.drawInMenu(b, new Vector2(x + left, y + 111), 0.85f, 1f, 0.9f, StackDrawType.Hide, Color.White, false);
            }
            Text(item is null ? translate("trade-none") : item.DisplayName + " × " + offer.Count, left + 68, 110, 235);
            Text($"{offer.Gold:N0} G", left + 68, 143, 235);
        }

        Text(translate("trade-title"), 38, 31, 404, Green);
        Button(State.Action == "list" ? translate("trade-close") : translate("trade-cancel"), 557, 470, 145, Cancel);
        if (State.Action == "list") {
            if (State.Players.Length == 0) {
                Text(translate("trade-empty"), 42, 202, 660);
            }
            // Six players per page; page 1 shows indexes 6 to 11, and index % 6 picks the row.
            for (int index = page * 6; index < Math.Min(State.Players.Length, page * 6 + 6); index++) {
                long id = State.Players[index];
                Button(State.Names[index] + "   ·   UID " + id, 42, 85 + index % 6 * 59,
                    660, () => Submit("request", id));
            }
            if (page > 0) {
                Button(translate("trade-prev"), 42, 470, 112, () => page--);
            }
            // Next appears only when players remain past this page, e.g. 7 players on page 0.
            if ((page + 1) * 6 < State.Players.Length) {
                Button(translate("trade-next"), 170, 470, 112, () => page++);
            }
        }
        else if (State.Action != "open") {
            Text(State.Name + (State.Action == "invite" ? " " + translate("trade-invite") : " " + translate("trade-wait")), 42, 183, 660);
            Text("UID " + State.Peer, 42, 228, 660);
            Text(translate("trade-expires"), 42, 285, 660);
            if (State.Action == "invite") {
                Button(translate("trade-join"), 42, 470, 180, () => Submit("join"));
            }
        }
        else {
            TradeOffer mine = State.Mine;
            Side(mine, 40, translate("trade-mine"), State.Accepted);
            Side(State.Theirs, 385, State.Name, State.PeerAccepted);
            Text(translate("trade-balance") + $" {Game1.player.Money:N0} G", 486, 30, 216);
            // These item controls are enabled only while an item is offered.
            Button("-1", 40, 183, 65, () => Offer(mine.Slot, mine.Count - 1, mine.Gold), mine.Slot >= 0);
            Button("+1", 110, 183, 65, () => Offer(mine.Slot, mine.Count + 1, mine.Gold), mine.Slot >= 0);
            Button(translate("trade-remove"), 180, 183, 70, () => Offer(-1, 0, mine.Gold), mine.Slot >= 0);
            Text(translate("trade-gold"), 278, 191, 58);
            Button(translate("trade-step") + " " + step, 348, 183, 204, () => step = step == 100_000 ? 1 : step * 10);
            Button("-", 560, 183, 65, () => Gold(-step));
            Button("+", 633, 183, 70, () => Gold(step));
            // At most 36 slots, 12 per row; slot 13 lands in column 1 of row 1.
            for (int index = 0; index < Math.Min(36, Game1.player.MaxItems); index++) {
                // Each closure needs its own copy of the index, otherwise all of them would see
                // the loop's final value.
                int slot = index;
                Rectangle area = new(x + 43 + slot % 12 * 55, y + 240 + slot / 12 * 55, 52, 52);
                Item? item = Game1.player.Items[slot];
                bool allowed = TradeOffer.Allowed(item);
                b.Draw(Game1.staminaRect, area, slot == mine.Slot ? Green : new Color(196, 142, 86));
                if (item is not null) {
                    item.drawInMenu(b, new Vector2(area.X - 6, area.Y - 6), 0.72f, allowed ? 1f : 0.4f, 0.9f);
                    if (area.Contains(mx, my)) {
                        hover = item.DisplayName + (allowed ? "" : " · " + translate("trade-blocked"));
                    }
                    if (allowed) {
                        // Clicking a slot offers its whole stack and keeps the current gold.
                        buttons.Add((area, () => Offer(slot, item.Stack, mine.Gold)));
                    }
                }
            }
            Text(translate("trade-hint"), 42, 416, 655);
            // Accept is enabled only when no reply is awaited, this side hasn't accepted, and
            // either side offers an item or gold.
            Button(State.Accepted ? translate("trade-ready") : translate("trade-accept"), 42, 470, 170,
                () => Submit("accept"), !waiting && !State.Accepted && (mine.Slot >= 0 || State.Theirs.Slot >= 0 || mine.Gold > 0 || State.Theirs.Gold > 0));
            Text(waiting ? translate("trade-loading") : translate("trade-both"), 228, 481, 309);
        }
        if (hover != "") {
            drawHoverText(b, hover, Game1.smallFont);
        }
        drawMouse(b);
    }
    private static readonly Color Ink = new(75, 39, 22);
    private static readonly Color Green = new(38, 101, 52);
}
