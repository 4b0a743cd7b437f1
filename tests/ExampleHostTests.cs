/*
 * Drives the example host as a child dotnet process. Each test hands RunHost a script of commands,
 * one per line, and then asserts on the combined standard output and standard error text.
 * RunHostIn writes the whole script at once with quit appended and closes standard input. It then
 * reads everything the host printed and fails if the process does not exit in time.
 */
using System.Diagnostics;
using Xunit;

namespace MultiFarm.Tests;

public class ExampleHostTests
{
    /// <summary>Runs the example host on a script of commands and returns what it printed.</summary>
    internal static string RunHost(params string[] script) => RunHostIn(TestHost.Root, script);

    internal static string RunHostIn(string root, params string[] script)
    {
        // The host DLL is expected next to the test binaries in AppContext.BaseDirectory, and the
        // root folder is passed as its only argument.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "MultiFarm.Host.dll"), root])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        // quit is appended so that every script ends the host, even one that does not ask for it.
        process.StandardInput.Write(string.Join("\n", script.Append("quit")) + "\n");
        process.StandardInput.Close();
        // Standard output is read to its end before standard error, and the two are joined so that
        // assertions also see error text.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        // The 60-second wait fails with everything printed so far as the message, so a hung host
        // still shows its log.
        Assert.True(process.WaitForExit(60_000), output);
        return output;
    }

    [Fact]
    public void JoinedPlayerTravelsThroughTheFarmMenuAndHome()
    {
        // The wait commands give the host time between steps: F7 opens the farm menu and answer
        // visit:3 picks a target, and F8 is followed by answer Yes to go home.
        string output = RunHost("join", "wait 1500", "key F7", "wait 300", "answer visit:3", "wait 500", "key F8", "answer Yes", "wait 500");
        Assert.Contains("loaded as joined player Alex at Farm", output);
        Assert.Contains("[visit:3] Sam — online", output);
        Assert.Contains("warp: Cabin", output);
        Assert.Contains("-> MultiFarm_Player_3 (12, 9)", output);
        Assert.Matches(@"warp: MultiFarm_Player_3 -> Cabin\w+ \(3, 11\)", output);
        Assert.Contains("Entered personal home", output);
    }

    [Fact]
    public void FarmMenuReportsTheServersRefusal()
    {
        // The first date command sets a day before the one the HUD names, so the first F7 is
        // refused locally. After moving to that day with visits switched off, the visit request is
        // refused with the server's text and no warp to farm 3 happens.
        string output = RunHost("join", "wait 1500", "date 1 0 2", "key F7", "date 1 0 5", "visits off", "key F7", "wait 300", "answer visit:3", "wait 500");
        Assert.Contains("hud: The farm menu (F7) opens on spring 5 of the first year.", output);
        Assert.Contains("hud: Farm visits are disabled.", output);
        Assert.DoesNotContain("-> MultiFarm_Player_3", output);
    }
}
