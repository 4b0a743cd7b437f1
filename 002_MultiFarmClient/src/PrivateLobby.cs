/*
 * A Harmony prefix on the network client intercepts one custom message type before the game
 * handles it. It reads a JSON challenge holding a protocol version and a server id, then replies
 * on the same type with the credential ClientIdentity gives for that id. Every other message
 * passes on to the game.
 */
using System;
using System.Text.Json;
using HarmonyLib;
using MultiFarm.Core;
using StardewValley;
using StardewValley.Network;

namespace MultiFarm.Client;

/// <summary>Answers a custom private-lobby challenge before vanilla rejects its unknown server ID.</summary>
internal static class PrivateLobby
{
    public const byte MessageType = 252;

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(StardewValley.Network.Client),
                "processIncomingMessage",
                [typeof(IncomingMessage)]),
            prefix: new HarmonyMethod(typeof(PrivateLobby), nameof(Receive)));
    }

    private static bool Receive(StardewValley.Network.Client __instance, IncomingMessage message)
    {
        // Returning true lets the game handle the message as usual.
        if (message.MessageType != PrivateLobby.MessageType) return true;
        using JsonDocument document = JsonDocument.Parse(message.Reader.ReadString());
        // Any version other than 1 throws instead of answering.
        if (document.RootElement.GetProperty("Version").GetInt32() != 1)
            throw new InvalidOperationException("Unsupported private lobby protocol.");
        string serverId = document.RootElement.GetProperty("ServerId").GetString();
        string credential = ClientIdentity.CredentialFor(serverId);
        __instance.sendMessage(new OutgoingMessage(PrivateLobby.MessageType,
            0L, JsonSerializer.Serialize(new { Version = 1, Credential = credential })));
        // Returning false skips the game's own handling of this message.
        return false;
    }
}
