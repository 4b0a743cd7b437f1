/*
 * Stand-in of the mod loader's events (StardewModdingAPI.Events): the event groups a mod
 * subscribes to and their argument types. The example host raises them through the Raise methods.
 */
using System.Text.Json;
using StardewValley;

namespace StardewModdingAPI.Events;

public sealed class UpdateTickedEventArgs : EventArgs;
public sealed class OneSecondUpdateTickedEventArgs : EventArgs;
public sealed class DayStartedEventArgs : EventArgs;
public sealed class SaveLoadedEventArgs : EventArgs;
public sealed class ReturnedToTitleEventArgs : EventArgs;

public sealed class ButtonPressedEventArgs(SButton button) : EventArgs
{
    public SButton Button => button;
}

public sealed class WarpedEventArgs(Farmer player, GameLocation oldLocation, GameLocation newLocation) : EventArgs
{
    public Farmer Player => player;
    public GameLocation OldLocation => oldLocation;
    public GameLocation NewLocation => newLocation;
    public bool IsLocalPlayer => player == Game1.player;
}

public sealed class PeerContextReceivedEventArgs(IMultiplayerPeer peer) : EventArgs
{
    public IMultiplayerPeer Peer => peer;
}

public sealed class ModMessageReceivedEventArgs(ModMessage message) : EventArgs
{
    public string FromModID => message.FromModID;
    public long FromPlayerID => message.FromPlayerID;
    public string Type => message.Type;
    /// <summary>
    /// This deserializes with System.Text.Json and string enum names, where SMAPI uses Json.NET, so
    /// models that rely on Json.NET attributes or settings may read differently here.
    /// </summary>
    public TModel ReadAs<TModel>() => JsonSerializer.Deserialize<TModel>(message.Json, MultiplayerHelper.Json)!;
}

public sealed class GameLoopEvents
{
    public event EventHandler<UpdateTickedEventArgs>? UpdateTicked;
    public event EventHandler<OneSecondUpdateTickedEventArgs>? OneSecondUpdateTicked;
    public event EventHandler<DayStartedEventArgs>? DayStarted;
    public event EventHandler<SaveLoadedEventArgs>? SaveLoaded;
    public event EventHandler<ReturnedToTitleEventArgs>? ReturnedToTitle;
    /// <summary>
    /// The Raise methods exist only in this stub, so a host can fire each event; in SMAPI only the
    /// loader raises events.
    /// </summary>
    public void RaiseUpdateTicked() => UpdateTicked?.Invoke(null, new());
    public void RaiseOneSecondUpdateTicked() => OneSecondUpdateTicked?.Invoke(null, new());
    public void RaiseDayStarted() => DayStarted?.Invoke(null, new());
    public void RaiseSaveLoaded() => SaveLoaded?.Invoke(null, new());
    public void RaiseReturnedToTitle() => ReturnedToTitle?.Invoke(null, new());
}

public sealed class InputEvents
{
    public event EventHandler<ButtonPressedEventArgs>? ButtonPressed;
    public void RaiseButtonPressed(SButton button) => ButtonPressed?.Invoke(null, new(button));
}

public sealed class PlayerEvents
{
    public event EventHandler<WarpedEventArgs>? Warped;
    public void RaiseWarped(WarpedEventArgs args) => Warped?.Invoke(null, args);
}

public sealed class MultiplayerEvents
{
    public event EventHandler<PeerContextReceivedEventArgs>? PeerContextReceived;
    public event EventHandler<ModMessageReceivedEventArgs>? ModMessageReceived;
    public void RaisePeerContextReceived(IMultiplayerPeer peer) => PeerContextReceived?.Invoke(null, new(peer));
    public void RaiseModMessageReceived(ModMessage message) => ModMessageReceived?.Invoke(null, new(message));
}

public interface IModEvents
{
    GameLoopEvents GameLoop { get; }
    InputEvents Input { get; }
    PlayerEvents Player { get; }
    MultiplayerEvents Multiplayer { get; }
}

public sealed class ModEvents : IModEvents
{
    public GameLoopEvents GameLoop { get; } = new();
    public InputEvents Input { get; } = new();
    public PlayerEvents Player { get; } = new();
    public MultiplayerEvents Multiplayer { get; } = new();
}
