/*
 * Applies spectator states received through Receive and keeps the local player hidden, unable to
 * move, pass-through and invincible while one is active. Update, called repeatedly, holds a
 * pending state until no menu, save, day change or warp is in progress, warps to the state's
 * location first, and only positions the player and drops the state once already there. Ending a
 * state restores the flags captured on entry and can put the player to bed. Remote farmers marked
 * as spectators in modData are made pass-through, and their earlier setting comes back when the
 * mark goes or Reset runs. Two Harmony prefixes skip touch actions and event checks while
 * observing.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using MultiFarm.Core;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;

namespace MultiFarm.Client;

internal sealed class SpectatorView
{
    public bool Active => observing;
    public bool Enabled { get; private set; }
    public void Install(Harmony harmony)
    {
        // Both are prefixes; returning false from a prefix skips the original game method.
        harmony.Patch(AccessTools.Method(typeof(GameLocation), "IgnoreTouchActions"),
            new HarmonyMethod(typeof(SpectatorView), nameof(NoTouch)));
        harmony.Patch(AccessTools.Method(typeof(GameLocation), "checkForEvents"),
            new HarmonyMethod(typeof(SpectatorView), nameof(NoEvents)));
    }
    /// <summary>
    /// While observing, IgnoreTouchActions reports true and the original is skipped; otherwise the
    /// original runs unchanged.
    /// </summary>
    private static bool NoTouch(ref bool __result)
    {
        if (!observing) {
            return true;
        }
        __result = true;
        return false;
    }
    private static bool NoEvents() => !observing;
    /// <summary>
    /// Only the latest state is kept, so a newer one replaces any state not yet applied.
    /// </summary>
    public void Receive(SpectatorState state)
    {
        Enabled = state.Enabled;
        pending = state;
    }
    public void Update()
    {
        if (!Context.IsWorldReady) {
            return;
        }
        foreach (Farmer farmer in Game1.getOnlineFarmers().Where(farmer => farmer != Game1.player)) {
            bool spectator = farmer.modData.TryGetValue(Protocol.SpectatorKey, out string? value)
                && value == "1";
            if (spectator) {
                // The original value is stored only on the first sighting, so later frames don't
                // overwrite it with the forced true.
                if (!remotePassThrough.ContainsKey(farmer)) {
                    remotePassThrough[farmer] = farmer.farmerPassesThrough;
                }
                farmer.farmerPassesThrough = true;
            }
            else if (remotePassThrough.Remove(farmer, out bool passThrough)) {
                farmer.farmerPassesThrough = passThrough;
            }
        }
        SpectatorState? state = pending;
        if (state is not null && !Game1.newDay && !Game1.game1.IsSaving
            && Game1.activeClickableMenu is null) {
            // A warp is already under way; pending stays set, so the state is retried on a later
            // frame.
            if (Game1.locationRequest is not null) {
                return;
            }
            if (state.Active && !observing) {
                // The hidden flag to restore comes from the state, not from the player's current
                // flag.
                previousHidden = state.ReturnHidden;
                previousInvincible = Game1.player.temporarilyInvincible;
                previousPassThrough = Game1.player.farmerPassesThrough;
                observing = true;
                Game1.player.isInBed.Value = false;
            }
            // Pixel coordinates become tiles, e.g. X 640 gives tile 10. The early return keeps
            // pending, so the exact position is set on a later frame after arrival.
            if (Game1.currentLocation.NameOrUniqueName != state.Location) {
                Game1.warpFarmer(state.Location, (int)(state.X / Game1.tileSize),
                    (int)(state.Y / Game1.tileSize), 2, state.IsStructure);
                return;
            }
            Game1.player.Position = new Vector2(state.X, state.Y);
            if (!state.Active) {
                Restore();
                if (state.AutoSleep) {
                    FarmHouse home = Utility.getHomeOfFarmer(Game1.player);
                    // The bed spot is a tile point; multiplying by 64 gives its pixel position.
                    Game1.player.Position = home.GetPlayerBedSpot().ToVector2() * Game1.tileSize;
                    home.answerDialogueAction("Sleep_Yes", null);
                }
            }
            pending = null;
        }
        // Reapplied on every frame while observing, so changes made to these flags between frames
        // don't last.
        if (observing) {
            Game1.player.hidden.Value = true;
            Game1.player.CanMove = false;
            Game1.player.farmerPassesThrough = true;
            Game1.player.temporarilyInvincible = true;
            Game1.player.temporaryInvincibilityTimer = 0;
        }
    }
    /// <summary>
    /// Does nothing unless observing, so a second call can't overwrite the player's flags with the
    /// saved values again.
    /// </summary>
    private void Restore()
    {
        if (!observing) {
            return;
        }
        observing = false;
        Game1.player.hidden.Value = previousHidden;
        Game1.player.farmerPassesThrough = previousPassThrough;
        Game1.player.temporarilyInvincible = previousInvincible;
        Game1.player.CanMove = true;
    }
    public void Reset()
    {
        // Restore reads and writes Game1.player, so it is skipped when there is no player.
        if (Game1.player is not null) {
            Restore();
        }
        observing = false;
        pending = null;
        Enabled = false;
        foreach (var pair in remotePassThrough) {
            pair.Key.farmerPassesThrough = pair.Value;
        }
        remotePassThrough.Clear();
    }
    /// <summary>
    /// Input is suppressed only while observing and the chat box is not active; Enter, Escape and T
    /// always pass.
    /// </summary>
    public bool ShouldSuppress(SButton button)
        => observing && Game1.chatBox?.isActive() != true
            && button is not (SButton.Enter or SButton.Escape or SButton.T);
    /// <summary>
    /// Static because the static Harmony prefixes read it.
    /// </summary>
    private static bool observing;
    private readonly Dictionary<Farmer, bool> remotePassThrough = [];
    private SpectatorState? pending;
    private bool previousHidden;
    private bool previousInvincible;
    private bool previousPassThrough;
}
