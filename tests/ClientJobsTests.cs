using Xunit;
using static MultiFarm.Tests.ExampleHostTests;

namespace MultiFarm.Tests;

/// <summary>Jobs C4-C11, each started from the example host as a joined player.</summary>
public class ClientJobsTests
{
    [Fact]
    public void SpectatorHidesFreezesAndSuppressesKeysUntilTheStateEnds()
    {
        // Farmer 2 watches farmer 3. While that lasts, F7 must not open the travel menu. Ending
        // the watch puts farmer 2 back where it was, in its cabin, with the normal flags.
        string output = RunHost("join", "wait 1500", "spectate 2 3", "wait 300", "state", "key F7", "spectate 2 end", "wait 300", "state");
        Assert.Contains("state: Town (640, 704) hidden=True canMove=False passThrough=True invincible=True", output);
        Assert.DoesNotContain("dialogue: Where do you want to go?", output);
        Assert.Matches(@"state: Cabin\w+ \(192, 704\) hidden=False canMove=True passThrough=False invincible=False", output);
    }

    [Fact]
    public void PrivateLobbyChallengeIsAnsweredWithTheCredential()
    {
        string output = RunHost("join", "challenge 2", "challenge 2");
        // The answer reuses the challenge's message id 252 and carries 64 uppercase hex digits as
        // the credential.
        Assert.Matches(@"sent: 252 \{""Version"":1,""Credential"":""[0-9A-F]{64}""\}", output);
        Assert.Equal(2, output.Split("credential of player 2: accepted").Length - 1);
    }

    [Fact]
    public void RestrictionReasonsReachTheLobbyAndTheTitleScreen()
    {
        // The third pass-out blocks player 2 for an hour and drops them. The plain lobby attempt
        // then gets the sleep reason. Admit checks prohibited mods before the sleep block, so the
        // attempt listing CheatMenu gets the mod reason.
        string output = RunHost("join", "wait 300", "passout 2", "passout 2", "passout 2", "wait 100", "lobby", "prohibit CheatMenu",
            "lobby MultiFarm.Core,MultiFarm.Client,CheatMenu");
        // The block ends an hour after the third pass-out, in whole seconds, so the minutes left
        // can come out as 59 or 60.
        Assert.Matches(@"menu: TitleMenu\ndialogue: 2 AM passout restriction. Try again in (59|60) min.", output);
        Assert.Contains("MultiFarm session ended.", output);
        Assert.Matches(@"lobby status: 2 AM passout restriction. Try again in (59|60) min.", output);
        Assert.Contains("lobby status: Remove the prohibited mod: CheatMenu.", output);
    }

    [Fact]
    public void DormantFarmLeavesTheWorldButOwnFarmStays()
    {
        string output = RunHost("join", "wait 1500", "leave 3", "state");
        // Once farmer 3 leaves, its farm is announced as dormant, and only the joined player's own
        // farm remains in the list.
        Assert.Matches(@"farms=MultiFarm_Player_2 money", output);
    }

    [Fact]
    public void SleepNoticeShowsStrikesOrTheLocalBlockTime()
    {
        string output = RunHost("join", "passout 2", "passout 2", "passout 2");
        // The second pass-out only counts. The third reaches three strikes and shows the block
        // time instead.
        Assert.Contains("hud: You passed out at 2 AM. Strikes: 2.", output);
        Assert.Matches(@"hud: You passed out at 2 AM too often. Sleeping is blocked until \d\d:\d\d.", output);
        // The block time is shown in local time, so it is compared against the local clock one
        // hour ahead.
        Assert.Contains($"until {DateTimeOffset.Now.AddHours(1):HH:mm}", output);
    }

    [Fact]
    public void StalledWakeUpAtHomeGetsMovementBack()
    {
        string output = RunHost("join", "wait 1500", "sleep", "newday", "wait 3500", "state");
        Assert.Contains("Restored movement after a stalled wake-up in the personal home.", output);
        Assert.Contains("canMove=True", output);
    }

    [Fact]
    public void WarpsAreLoggedAndHotkeysComeFromConfig()
    {
        // Copies of the two mod folders go into a new temporary root, so the config written below
        // does not touch the built output.
        string root = Directory.CreateTempSubdirectory().FullName;
        foreach (string project in new[] { "001_MultiFarmCore", "002_MultiFarmClient" })
            CopyTree(Path.GetDirectoryName(TestHost.ModFolder(project))!, Path.Combine(root, project, "bin"));
        // The client reads MenuKey from this config, which makes F2 the menu key for this run.
        File.WriteAllText(Path.Combine(root, "002_MultiFarmClient", "bin", "net10.0", "config.json"), "{\"MenuKey\":\"F2\"}");
        string output = RunHostIn(root, "join", "wait 1500", "key F7", "key F2");
        Assert.Contains("Entered personal home: Cabin", output);
        // Exactly one menu dialogue appears across the two key presses, so once the config names
        // F2, only one of F7 and F2 opens it.
        Assert.Single(output.Split("dialogue: Where do you want to go?").Skip(1));
    }

    private static void CopyTree(string from, string to)
    {
        // File.Copy without overwrite throws on an existing file. The target root is a new
        // temporary folder, so no such file exists.
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
