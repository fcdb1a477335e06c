using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ShortcutTrayTests
{
    /// <summary>
    /// Two folders up from the test output folder, where the launcher copies are taken from.
    /// </summary>
    private static readonly string Launcher = Path.GetFullPath(Path.Combine(Programs.Folder, "../../stubs/launcher"));
    /// <summary>
    /// A new temporary folder for each test, since xUnit makes a new instance per test.
    /// </summary>
    private readonly string folder = Programs.NewFolder();

    [Fact]
    public void ToastShowsAndReturns()
    {
        Assert.Equal(0, Programs.Run("ShortcutTray", "toast", "").Code);
    }

    [Fact]
    public void RunAndStopExitCodes()
    {
        string settings = Path.Combine(folder, "settings.json");
        File.WriteAllText(settings, "{\"pad\":\"\",\"panicPad\":\"none\"}");
        // Valid settings give code 0 and no `.error` file beside them.
        Assert.Equal(0, Programs.Run("ShortcutTray", "run \"" + settings + "\"", "").Code);
        Assert.False(File.Exists(settings + ".error"));
        File.WriteAllText(settings, "{ not json");
        // Unparsable JSON gives code 1 and a non-empty `settings.json.error`.
        Assert.Equal(1, Programs.Run("ShortcutTray", "run \"" + settings + "\"", "").Code);
        Assert.NotEmpty(File.ReadAllText(settings + ".error"));
        // Both `run` without a path and `start` with one are expected to give code 2.
        Assert.Equal(2, Programs.Run("ShortcutTray", "run", "").Code);
        Assert.Equal(2, Programs.Run("ShortcutTray", "start \"" + settings + "\"", "").Code);
        Assert.Equal(0, Programs.Run("ShortcutTray", "stop \"" + settings + "\"", "").Code);
    }

    /// <summary>A launcher stand-in of its own folder, and games that ignore a polite close, as a hung game does.</summary>
    private Process StartLauncher()
    {
        File.Copy(Path.Combine(Launcher, "steam"), Path.Combine(folder, "steam"));
        var launcher = Process.Start(Path.Combine(folder, "steam"), "-silent");
        // Gives the launcher 300 ms to start before the test goes on.
        Thread.Sleep(300);
        return launcher;
    }

    private Process StartGame(int app)
    {
        // `trap "" TERM` makes the shell ignore SIGTERM, and an ignored signal stays ignored
        // across `exec`, so `sleep` ends early only on a signal it cannot ignore, such as SIGKILL.
        var game = Process.Start("sh", "-c 'trap \"\" TERM; exec sleep 60'");
        Thread.Sleep(300);
        // Writes a line such as `[yyyy-MM-dd HH:mm:ss] AppID 10 adding PID 1234`, stamped with the
        // process's own start time.
        File.AppendAllText(Path.Combine(folder, "logs", "gameprocess_log.txt"),
            "[" + game.StartTime.ToString("yyyy-MM-dd HH:mm:ss") + "] AppID " + app + " adding PID " + game.Id + "\n");
        return game;
    }

    [Fact]
    public void RecoverClosesTheOnlyGameAndShutsTheLauncherDown()
    {
        using (Process launcher = StartLauncher())
        using (Process game = StartGame(10))
        {
            // Under Mono the launcher's exit is not seen in time, so recovery ends in its toast (HOST.md).
            Assert.Equal(1, Programs.Run("ShortcutTray", "recover", "").Code);
            // The game ignores SIGTERM, so its exit within 5 seconds means it was ended by a
            // signal it cannot ignore.
            Assert.True(game.WaitForExit(5000));
            Assert.True(launcher.WaitForExit(5000));
            // The launcher logs one line per start: first its own `-silent`, then the `-shutdown`
            // that recover sent.
            Assert.Equal("-silent\n-shutdown\n", File.ReadAllText(Path.Combine(folder, "logs", "stand-in.txt")));
        }
    }

    [Fact]
    public void RecoverClosesNothingWhenTwoAppsRunAndNoneHasFocus()
    {
        using (Process launcher = StartLauncher())
        using (Process first = StartGame(10))
        using (Process second = StartGame(20))
        {
            Assert.Equal(1, Programs.Run("ShortcutTray", "recover", "").Code);
            // With two AppIDs logged and no focused window, recover is expected to end nothing and
            // still give code 1.
            Assert.False(first.HasExited || second.HasExited || launcher.HasExited);
            // Kill ends even the TERM-ignoring games, and waiting keeps none alive into the next
            // test.
            foreach (Process process in new[] { launcher, first, second })
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    [Fact]
    public void RecoverWithoutALauncherOpensTheUrl()
    {
        File.Copy(Path.Combine(Launcher, "steam"), Path.Combine(folder, "steam"));
        Directory.CreateDirectory(Path.Combine(folder, "steam:", "open"));
        File.Copy(Path.Combine(Launcher, "steam:", "open", "bigpicture"), Path.Combine(folder, "steam:", "open", "bigpicture"));
        // The test folder goes first on PATH, so a `steam` run by name is the copy here.
        Assert.Equal(0, Programs.Run("ShortcutTray", "recover", "",
            "PATH=" + folder + ":" + Environment.GetEnvironmentVariable("PATH")).Code);
        // Gives the launcher time to write its log before it is read.
        Thread.Sleep(500);
        // Only the URL is logged, so the launcher was started with it and never got `-silent` or
        // `-shutdown`.
        Assert.Equal("steam://open/bigpicture\n", File.ReadAllText(Path.Combine(folder, "logs", "stand-in.txt")));
        Process.Start(Path.Combine(folder, "steam"), "-shutdown").WaitForExit();
        // The stand-in is no child of the tests: it is gone once the test command's reaper (README) has reaped it.
        for (int i = 0; i < 50 && Process.GetProcessesByName("steam").Length > 0; i++) Thread.Sleep(100);
    }
}
