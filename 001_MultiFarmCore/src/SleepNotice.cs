/*
 * Message body holding a strike count and an optional UTC block end.
 */
using System;

namespace MultiFarm.Core;

public sealed class SleepNotice
{
    public int Strikes { get; set; }
    public DateTimeOffset? BlockedUntilUtc { get; set; }
}
