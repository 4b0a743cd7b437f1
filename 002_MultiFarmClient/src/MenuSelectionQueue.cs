/*
 * Holds one pending travel action together with the menu and location it was chosen in. Update
 * runs the action once that menu has closed and travel is allowed. Set arms it to expire 10,000
 * units of now later. Update discards it if the world isn't ready, the location has changed, the
 * time has run out or a different menu is open.
 */
using System;

namespace MultiFarm.Client;

public sealed class MenuSelectionQueue
{
    private object? source, location;
    private Action? action;
    private long expires;
    public void ConfirmHome(string answer, object menu, object origin, Action travel, long now)
    {
        // Any answer other than exactly "Yes" discards the pending action.
        if (answer != "Yes")
            Clear();
        else
            Set(menu, origin, travel, now);
    }

    public void Set(object menu, object origin, Action selected, long now)
    {
        source = menu;
        location = origin;
        action = selected;
        expires = now + 10_000;
    }

    public void Clear() => (source, location, action) = (null, null, null);

    public void Update(
        bool worldReady,
        object? currentLocation,
        object? currentMenu,
        bool canTravel,
        long now)
    {
        if (action is null)
            return;
        if (!worldReady || !ReferenceEquals(location, currentLocation)
            || now >= expires || currentMenu is not null && !ReferenceEquals(source, currentMenu))
        {
            Clear();
            return;
        }

        // While the original menu is still open or travel is blocked, the action stays pending
        // until it expires.
        if (currentMenu is not null || !canTravel)
            return;

        var selected = action;
        // Cleared before the action is invoked, so it runs at most once even if it queues a new
        // one.
        Clear();
        selected();
    }
}
