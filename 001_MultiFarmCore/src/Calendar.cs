/*
 * Persists the season-cycle policy as JSON and computes the calendar date for each new night.
 * QueueWinter and QueueNormal only record a Pending request. Advance applies that request at
 * night: winter jumps to season 3 day 1 and keeps ReturnDate, and normal restores ReturnDate.
 * While the winter event runs, days loop inside season 3. Otherwise season 3 is skipped, so the
 * year rolls over after season 2.
 */
using System.Text.Json;

namespace MultiFarm.Core;

public sealed record CalendarDay(int Year, int Season, int Day)
{
    public void Validate()
    {
        if (Year < 1 || Season is < 0 or > 3 || Day is < 1 or > 28) throw new InvalidDataException("Invalid season-cycle calendar date.");
    }
}

public sealed class SeasonCycleState
{
    /// <summary>
    /// SeasonPresentation looks for this key in the master player's modData.
    /// </summary>
    public const string Key = "MultiFarm.Core/SeasonCycleV1";
    public bool WinterEvent { get; set; }
    public CalendarDay? ReturnDate { get; set; }
    public string? Pending { get; set; }
    public int NightCounter { get; set; }

    public static SeasonCycleState Read(string json)
    {
        var state = JsonSerializer.Deserialize<SeasonCycleState>(json) ?? throw new InvalidDataException("Missing season policy.");
        state.ReturnDate?.Validate();
        // Read rejects an unknown Pending value, a negative counter, an active or pending winter
        // without a return date, a return date in season 3, and a pending normal request with no
        // winter running.
        if (state.Pending is not (null or "winter" or "normal") || state.NightCounter < 0 ||
            ((state.WinterEvent || state.Pending == "winter") && state.ReturnDate is null) ||
            (state.ReturnDate?.Season == 3 || (state.Pending == "normal" && !state.WinterEvent))) throw new InvalidDataException("Invalid season-cycle state.");
        return state;
    }

    public string Serialize() => JsonSerializer.Serialize(this);

    public bool QueueWinter(CalendarDay current)
    {
        current.Validate();
        if (WinterEvent || Pending == "winter") return false;
        // The return date never lands in season 3; for example, queuing on (2,3,10) stores
        // (3,0,1), and otherwise today itself is stored.
        ReturnDate = current.Season == 3 ? new(current.Year + 1, 0, 1) : current;
        Pending = "winter";
        return true;
    }

    /// <summary>
    /// Without a running event, this clears any pending winter and reports whether one was
    /// cancelled; with an event, it queues the return only once.
    /// </summary>
    public bool QueueNormal()
    {
        if (!WinterEvent)
        {
            var cancelled = Pending == "winter";
            Pending = null;
            ReturnDate = null;
            return cancelled;
        }
        if (Pending == "normal") return false;
        Pending = "normal";
        return true;
    }

    public CalendarDay Advance(CalendarDay current)
    {
        current.Validate();
        // The checked block throws on overflow instead of wrapping to a negative count, which Read
        // would reject.
        checked { ++NightCounter; }
        if (Pending == "winter")
        {
            Pending = null;
            WinterEvent = true;
            return new(current.Year, 3, 1);
        }
        if (Pending == "normal")
        {
            var returnDate = ReturnDate ?? throw new InvalidDataException("Missing winter return date.");
            Pending = null;
            WinterEvent = false;
            ReturnDate = null;
            return returnDate;
        }
        if (WinterEvent)
        {
            if (current.Season != 3) throw new InvalidOperationException("Winter event calendar was changed externally.");
            // Day 28 wraps to day 1 of the same season and year, so the event never ends by
            // itself.
            return current with { Day = current.Day == 28 ? 1 : current.Day + 1 };
        }
        // Season 3 reached outside the event is skipped to spring of the next year.
        if (current.Season == 3) return new(current.Year + 1, 0, 1);
        if (current.Day < 28) return current with { Day = current.Day + 1 };
        // For example, (1,1,28) becomes (1,2,1) and (1,2,28) becomes (2,0,1).
        return current.Season != 2 ? new(current.Year, current.Season + 1, 1) : new(current.Year + 1, 0, 1);
    }
}
