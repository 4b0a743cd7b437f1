/*
 * Hotkey settings, with defaults of F6 for trade, F7 for menu and F8 for home.
 */
using StardewModdingAPI;

namespace MultiFarm.Client;

public sealed class ClientConfig
{
    public SButton TradeKey { get; set; } = SButton.F6;
    public SButton MenuKey { get; set; } = SButton.F7;
    public SButton HomeKey { get; set; } = SButton.F8;
}
