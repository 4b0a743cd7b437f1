/*
 * Locks the farm menu on days 1 to 4 of the first spring, and Blocks applies that lock to every
 * travel kind except Home.
 */
namespace MultiFarm.Core;

public static class TravelAvailability
{
    public const string EarlyDaysMessage = "농장 메뉴(F7)는 첫해 봄 5일부터 사용할 수 있습니다.";

    public static bool IsMenuLocked(int year, int seasonIndex, int day) =>
        year == 1 && seasonIndex == 0 && day is >= 1 and <= 4;

    public static bool Blocks(TravelKind kind, int year, int seasonIndex, int day) =>
        kind != TravelKind.Home && IsMenuLocked(year, seasonIndex, day);
}
