using System.Diagnostics;
using BrinoVia.Models;
using BrinoVia.Services;
using Xunit;

namespace BrinoVia.Tests;

/// <summary>
/// Starting FiveM and TeamSpeak. The programs are stood in by shell scripts that record their
/// arguments; these tests share one class because they start and end processes.
/// </summary>
public class LaunchTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder and launcher.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("brinovia-launch-").FullName;
    private readonly GameLauncher _launcher = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Connect_ExePlusConnect_PassesJoinAddress()
    {
        var result = _launcher.Connect(new AppSettings { FiveMPath = Script("FiveM.exe"), LaunchMethod = LaunchMethod.ExePlusConnect, CfxJoinCode = "abc12" });

        Assert.Equal(LaunchOutcome.Started, result.Outcome);
        // ExePlusConnect turns the join code into two arguments: +connect and a join address built
        // from the code.
        Assert.Equal(["+connect", "cfx.re/join/abc12"], RecordedArguments());
    }

    [Fact]
    public void Connect_Auto_PassesUriToExe()
    {
        var result = _launcher.Connect(new AppSettings { FiveMPath = Script("FiveM.exe") });

        Assert.Equal(LaunchOutcome.Started, result.Outcome);
        // A bare AppSettings uses Auto and the default join code. Auto passes one connect URI to
        // the executable.
        Assert.Equal(["fivem://connect/cfx.re/join/9697va"], RecordedArguments());
    }

    [Fact]
    public void Connect_DirectConnect_WinsOverJoinCode()
    {
        _launcher.Connect(new AppSettings { FiveMPath = Script("FiveM.exe"), LaunchMethod = LaunchMethod.ExePlusConnect, DirectConnect = " play.seldevia.example:30120 " });

        // DirectConnect is trimmed and used in place of the join code.
        Assert.Equal(["+connect", "play.seldevia.example:30120"], RecordedArguments());
    }

    [Fact]
    public void Connect_WhileFiveMRuns_IsAlreadyRunning_AndKillGameEndsIt()
    {
        // The sleep keeps the process alive. Because it is started here rather than through the
        // launcher, IsGameRunning has to detect processes the launcher did not start.
        var exe = Script("FiveM.exe", "sleep 20");
        Process.Start(exe);
        WaitUntil(() => _launcher.IsGameRunning);

        var result = _launcher.Connect(new AppSettings { FiveMPath = exe });

        // With the game already running, Connect returns AlreadyRunning with an empty command, and
        // KillGame reports one ended process.
        Assert.Equal((LaunchOutcome.AlreadyRunning, ""), (result.Outcome, result.Command));
        Assert.Equal(1, _launcher.KillGame());
        WaitUntil(() => !_launcher.IsGameRunning);
    }

    [Fact]
    public void EnsureRunningAndConnect_HandsTs3ServerUrlToClient()
    {
        var teamSpeak = new TeamSpeakService();

        var result = teamSpeak.EnsureRunningAndConnect(Script("ts3client_win64.exe"), "ts.seldevia.example:9987", "Max", null);

        Assert.True(result.Success);
        // Host and port are split, with the port moved into a query parameter. The nickname and a
        // bookmark name are then appended.
        Assert.Equal(["ts3server://ts.seldevia.example?port=9987&nickname=Max&addbookmark=SeldeVia%20RP"], RecordedArguments());
        WaitUntil(() => !teamSpeak.IsRunning);
    }

    [Fact]
    public void EnsureRunningAndConnect_WithoutAddress_OnlyStartsClient()
    {
        var teamSpeak = new TeamSpeakService();

        var result = teamSpeak.EnsureRunningAndConnect(Script("ts3client_win64.exe"), null, "Max", null);

        Assert.True(result.Success);
        // With no address there is no URL to pass, so the client starts without arguments and
        // args.txt comes out empty.
        Assert.Empty(RecordedArguments());
        WaitUntil(() => !teamSpeak.IsRunning);
    }

    [Fact]
    public void BuildConnectUrl_SplitsPortEscapesAndDropsPrefix()
    {
        Assert.Equal("ts3server://ts.seldevia.example?port=9987&nickname=Max%20M%C3%BCller&password=a%26b%3Fc&addbookmark=SeldeVia%20RP",
            TeamSpeakService.BuildConnectUrl(" ts3server://ts.seldevia.example:9987 ", "Max Müller", "a&b?c"));
        // A blank nickname and an empty password leave out their parameters, so only the bookmark
        // remains.
        Assert.Equal("ts3server://Seldevia?addbookmark=SeldeVia%20RP", TeamSpeakService.BuildConnectUrl("Seldevia", " ", ""));
        // A blank address gives null instead of a URL.
        Assert.Null(TeamSpeakService.BuildConnectUrl("  ", "Max", "pw"));
    }

    /// <summary>An executable script that writes its arguments, one a line, to args.txt beside it, then runs body.</summary>
    private string Script(string name, string body = "")
    {
        var path = Path.Combine(_dir, name);
        // The arguments go to a temporary file that is then renamed to args.txt, so a reader never
        // finds a half-written file. $0 is the script's own path.
        File.WriteAllText(path, "#!/bin/sh\nfor a in \"$@\"; do printf '%s\\n' \"$a\"; done > \"$0.tmp\" && mv \"$0.tmp\" \"$(dirname \"$0\")/args.txt\"\n" + body + "\n");
        // Without the execute bit, Process.Start could not run the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>The arguments of the script's run, once it has ended.</summary>
    private string[] RecordedArguments()
    {
        var file = Path.Combine(_dir, "args.txt");
        // args.txt appears as soon as the arguments are recorded. The second condition also waits
        // while the launcher still sees the game running.
        WaitUntil(() => File.Exists(file) && !_launcher.IsGameRunning);
        return File.ReadAllLines(file);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 20 ms and fails the test once 10 seconds pass without the condition
            // holding.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "Zeitüberschreitung");
            Thread.Sleep(20);
        }
    }
}
