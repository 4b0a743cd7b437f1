/*
 * Runs town trades through the example host. OpenTrade joins, warps to Town, opens trading with
 * F6, clicks the partner and has the partner join. Each test appends clicks, partner commands and
 * raw messages to that script, then checks the printed output.
 */
using Xunit;
using static MultiFarm.Tests.ExampleHostTests;

namespace MultiFarm.Tests;

public class TradeTests
{
    private static readonly string[] OpenTrade = ["join", "wait 1500", "warp Town 10 10", "wait 200", "key F6", "wait 200", "click 320 183", "wait 100", "partner join", "wait 100"];

    [Fact]
    public void TradeRoundTripSwapsStacksAndGold()
    {
        string output = RunHost([.. OpenTrade, "click 316 333", "wait 100", "click 906 276", "wait 100", "partner offer 0 2 0", "wait 100",
            "click 320 568", "wait 100", "partner accept", "wait 100", "state"]);
        Assert.Contains("menu: TradeMenu", output);
        Assert.Contains("hud: Trade complete.", output);
        // After the swap the player's money is 400, and slots 0 and 1 hold the listed stacks.
        Assert.Contains("money=400 items=0:(O)60x2,1:(O)24x1", output);
    }

    [Fact]
    public void TradeOutsideTownAndForeignSessionsAreRefused()
    {
        // An extra F6 is inserted after the join wait and before the warp to Town, which produces
        // the Town-only refusal. The final command injects an open for a session named other,
        // which the client answers with a cancel to the server and no offer.
        string output = RunHost([.. OpenTrade[..2], "key F6", .. OpenTrade[2..], "click 371 333", "wait 100",
            "message TownTrade.v1 {\"Action\":\"open\",\"Session\":\"other\"}"]);
        Assert.Contains("hud: Trading is only possible in Town.", output);
        Assert.DoesNotContain("\"Action\":\"offer\"", output);
        Assert.Contains("to server: TownTrade.v1 {\"Action\":\"cancel\",\"Session\":\"other\"", output);
    }
}
