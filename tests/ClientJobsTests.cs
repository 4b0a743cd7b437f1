using Xunit;
using static MultiFarm.Tests.ExampleHostTests;

namespace MultiFarm.Tests;

/// <summary>Jobs C4-C11, each started from the example host as a joined player.</summary>
public class ClientJobsTests
{
    [Fact]
    public void SpectatorHidesFreezesAndSuppressesKeysUntilTheStateEnds()
    {
        string output = RunHost("join", "wait 1500",
            "message Spectator.v1 {\"Active\":true,\"Enabled\":true,\"Location\":\"Town\",\"X\":640,\"Y\":704}", "wait 300", "state", "key F7",
            "message Spectator.v1 {\"Active\":false,\"Enabled\":false,\"Location\":\"Town\",\"X\":640,\"Y\":704}", "wait 300", "state");
        Assert.Contains("state: Town (640, 704) hidden=True canMove=False passThrough=True invincible=True", output);
        Assert.DoesNotContain("dialogue: Where do you want to go?", output);
        Assert.Contains("state: Town (640, 704) hidden=False canMove=True passThrough=False invincible=False", output);
    }

    [Fact]
    public void PrivateLobbyChallengeIsAnsweredWithTheCredential()
    {
        const string serverId = "0123456789abcdef0123456789abcdef";
        string output = RunHost("join", $"net 252 {{\"Version\":1,\"ServerId\":\"{serverId}\"}}");
        Assert.Contains($"sent: 252 {{\"Version\":1,\"Credential\":\"{Core.ClientIdentity.CredentialFor(serverId)}\"}}", output);
    }

    [Fact]
    public void RestrictionReasonsReachTheLobbyAndTheTitleScreen()
    {
        long until = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
        string output = RunHost("join", "wait 300", $"disconnect MultiFarm.SleepBlock.v1/{until}", "wait 100", "lobby",
            "disconnect MultiFarm.ModBlock.v1/CheatMenu");
        Assert.Matches(@"menu: TitleMenu\ndialogue: 2 AM passout restriction. Try again in (9|10) min.", output);
        Assert.Contains("MultiFarm session ended.", output);
        Assert.Contains("lobby status: Remove the prohibited mod: CheatMenu.", output);
    }

    [Fact]
    public void DormantFarmLeavesTheWorldButOwnFarmStays()
    {
        string output = RunHost("join", "wait 1500", "message DormantFarm.v1 \"MultiFarm_Player_3\"",
            "message DormantFarm.v1 \"MultiFarm_Player_2\"", "state");
        Assert.Matches(@"farms=MultiFarm_Player_2 money", output);
    }

    [Fact]
    public void SleepNoticeShowsStrikesOrTheLocalBlockTime()
    {
        var until = new DateTimeOffset(2026, 12, 24, 21, 30, 0, TimeSpan.Zero);
        string output = RunHost("join", "message SleepNotice.v1 {\"Strikes\":2}",
            $"message SleepNotice.v1 {{\"Strikes\":3,\"BlockedUntilUtc\":\"{until:O}\"}}");
        Assert.Contains("hud: You passed out at 2 AM. Strikes: 2.", output);
        Assert.Contains($"hud: You passed out at 2 AM too often. Sleeping is blocked until {until.ToLocalTime():HH:mm}.", output);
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
        string root = Directory.CreateTempSubdirectory().FullName;
        foreach (string project in new[] { "001_MultiFarmCore", "002_MultiFarmClient" })
            CopyTree(Path.GetDirectoryName(TestHost.ModFolder(project))!, Path.Combine(root, project, "bin"));
        File.WriteAllText(Path.Combine(root, "002_MultiFarmClient", "bin", "net10.0", "config.json"), "{\"MenuKey\":\"F2\"}");
        string output = RunHostIn(root, "join", "wait 1500", "key F7", "key F2");
        Assert.Contains("Entered personal home: Cabin", output);
        Assert.Single(output.Split("dialogue: Where do you want to go?").Skip(1));
    }

    private static void CopyTree(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
