/*
 * Installs a Harmony prefix on Lidgren's reliable sender channel so that a received
 * acknowledgement reaches the original ReceiveAcknowledge only when it is plausible. Install runs
 * once per installed flag. It builds a dynamic method that reads the channel's private
 * stored-message array and caches it in hasMessage. Validate then uses that delegate, so Install
 * must run before any acknowledgement arrives. Returning false from the prefix skips the original
 * method, which drops the acknowledgement.
 */
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;

namespace MultiFarm.Core;

public static class ReliableAcks
{
    private const int NumSequenceNumbers = 1024;
    private static bool installed;
    private static Func<object, int, int, bool>? hasMessage;

    internal static void ResetInstallation() => installed = false;

    public static void Install(Harmony harmony)
    {
        if (installed) return;
        var channel = Assembly.Load("Lidgren.Network").GetType("Lidgren.Network.NetReliableSenderChannel", true)!;
        var stored = AccessTools.Field(channel, "m_storedMessages") ?? throw new MissingFieldException(channel.FullName, "m_storedMessages");
        var element = stored.FieldType.GetElementType()!;
        var message = AccessTools.Field(element, "Message") ?? throw new MissingFieldException(element.FullName, "Message");
        var sequence = AccessTools.Field(element, "SequenceNumber") ?? throw new MissingFieldException(element.FullName, "SequenceNumber");
        var method = new DynamicMethod("MultiFarmHasStoredReliableMessage", typeof(bool), [typeof(object), typeof(int), typeof(int)], typeof(ReliableAcks).Module, true);
        var il = method.GetILGenerator();
        // Pushes the address of the stored-message slot at the index argument; it is emitted twice
        // because each read consumes it.
        void Entry() { il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, channel); il.Emit(OpCodes.Ldfld, stored); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldelema, element); }
        var empty = il.DefineLabel();
        // An empty slot (null Message) yields false; otherwise the result is whether the slot's
        // SequenceNumber equals the expected number.
        Entry(); il.Emit(OpCodes.Ldfld, message); il.Emit(OpCodes.Brfalse_S, empty);
        Entry(); il.Emit(OpCodes.Ldfld, sequence); il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Ret);
        il.MarkLabel(empty); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ret);
        hasMessage = (Func<object, int, int, bool>)method.CreateDelegate(typeof(Func<object, int, int, bool>));
        harmony.Patch(AccessTools.Method(channel, "ReceiveAcknowledge"),
            new HarmonyMethod(typeof(ReliableAcks), nameof(Validate)), null, null);
        installed = true;
    }

    public static bool Validate(object __instance, int seqNr, int ___m_windowStart, int ___m_sendStart, int ___m_windowSize)
    {
        // A non-positive window size is rejected before it can be used as a modulo divisor below.
        if (seqNr < 0 || seqNr >= NumSequenceNumbers || ___m_windowSize <= 0) return false;
        // This counts sent but unacknowledged numbers with wraparound; for example, windowStart
        // 1020 and sendStart 4 give (4-1020+1024)%1024 = 8.
        int outstanding = (___m_sendStart - ___m_windowStart + NumSequenceNumbers) % NumSequenceNumbers;
        // With the same window, seqNr 2 lies (2-1020+1024)%1024 = 6 past the start, which is under
        // 8, so its slot seqNr % windowSize is checked.
        return ((seqNr - ___m_windowStart + NumSequenceNumbers) % NumSequenceNumbers) < outstanding &&
               hasMessage!(__instance, seqNr % ___m_windowSize, seqNr);
    }
}
