/*
 * Tests the WindowsGaming button-mask parsing, mask matching and hold timing directly, then run
 * the program as a child process for gamebar, watch, controllers and capture. The process tests
 * pass a stub pad file through the STUB_PADS variable and rewrite it while the child runs, with
 * sleeps leaving time for polling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class WindowsGamingTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own fresh folder and
    /// pad file.
    /// </summary>
    private readonly string pads = Path.Combine(Programs.NewFolder(), "pads.txt");

    /// <summary>One xinput, one raw and one sdl pad, each with the given pressed word.</summary>
    private void Press(long xinput, long raw, long sdl)
    {
        // Each line gives the backend, the pad name, its button count and the pressed word,
        // followed by three zero fields.
        File.WriteAllText(pads, "xinput Pad_One 16 " + xinput + " 0 0 0\nraw Stick_Two 12 " + raw + " 0 0 0\n"
            + "sdl Pad_Three 15 " + sdl + " 0 0 0\n");
    }

    [Fact]
    public void ButtonMaskReadsNamesAndCustomValuesAndRejectsTheRest()
    {
        Assert.Equal(1 << 10, WindowsGaming.ButtonMask("guide"));
        // The expected 48 is 16 | 32, and menu is bit 4 (16), so both named buttons are combined
        // into one mask.
        Assert.Equal(48, WindowsGaming.ButtonMask("view-menu"));
        Assert.Equal(784, WindowsGaming.ButtonMask("panic-bumpers-menu"));
        Assert.Equal(272, WindowsGaming.ButtonMask("custom-272"));
        // The expected 786432 is 3 << 18, and custom-sdl-9 expects bit 58 set above the raw button
        // number.
        Assert.Equal(786432, WindowsGaming.ButtonMask("custom-joy-3"));
        Assert.Equal(1L << 58 | 9, WindowsGaming.ButtonMask("custom-sdl-9"));
        // Unknown names, zero, non-numeric text and the large values listed must all throw
        // ArgumentException.
        foreach (string bad in new[] { "start", "custom-0", "custom-2048", "custom-x", "custom-joy-0",
            "custom-joy-68719476736", "custom-sdl-0", "custom-sdl-274877906944" })
            Assert.Throws<ArgumentException>(() => WindowsGaming.ButtonMask(bad));
    }

    [Fact]
    public void MatchesKeepsSdlMasksToSdlSlots()
    {
        long menu = WindowsGaming.ButtonMask("menu"), sdl = WindowsGaming.ButtonMask("custom-sdl-16");
        // The extra pressed bit 1 is ignored, because the match needs only every bit of the mask
        // to be down.
        Assert.True(WindowsGaming.Matches(0, 16 | 1, menu));
        Assert.False(WindowsGaming.Matches(0, 1, menu));
        // The plain menu mask answers at slot 0 but not at slot 20, and the SDL mask answers only
        // at slot 35, as the next lines check.
        Assert.False(WindowsGaming.Matches(20, 16, menu));
        Assert.True(WindowsGaming.Matches(35, 16, sdl));
        Assert.False(WindowsGaming.Matches(0, 16, sdl));
        Assert.False(WindowsGaming.Matches(0, 16, 0));
    }

    [Fact]
    public void ButtonHoldFiresOncePerHoldAndNeverForAComboHeldAtConnect()
    {
        var hold = new WindowsGaming.ButtonHold();
        Assert.False(hold.Poll(0, true, false, 0, 100));
        Assert.False(hold.Poll(0, true, true, 10, 100));
        Assert.False(hold.Poll(0, true, true, 100, 100));
        // It fires only once 100 ms have passed since the press began at 10. At 100 only 90 ms
        // have passed.
        Assert.True(hold.Poll(0, true, true, 110, 100));
        Assert.False(hold.Poll(0, true, true, 500, 100));
        Assert.False(hold.Poll(0, true, false, 600, 100));
        // Releasing at 600 ends the hold, so the new press at 700 fires again at 800.
        Assert.False(hold.Poll(0, true, true, 700, 100));
        Assert.True(hold.Poll(0, true, true, 800, 100));
        Assert.False(hold.Poll(1, false, false, 0, 100));
        // Slot 1's second argument turns true with the combination already down, so it never
        // fires, even 990 ms later.
        Assert.False(hold.Poll(1, true, true, 10, 100));
        Assert.False(hold.Poll(1, true, true, 1000, 100));
    }

    [Fact]
    public void GameBarDisablesAndRestoresTheThreeValues()
    {
        string home = "HOME=" + Programs.NewFolder();
        Assert.Equal("on\n", Programs.Run("WindowsGaming", "gamebar status", "", home).Output);
        Assert.Equal(0, Programs.Run("WindowsGaming", "gamebar disable", "", home).Code);
        Assert.Equal(0, Programs.Run("WindowsGaming", "gamebar disable", "", home).Code);
        Assert.Equal("off\n", Programs.Run("WindowsGaming", "gamebar status", "", home).Output);
        // The second disable kept the unset originals, so restore brings the on state back.
        Assert.Equal(0, Programs.Run("WindowsGaming", "gamebar restore", "", home).Code);
        Assert.Equal("on\n", Programs.Run("WindowsGaming", "gamebar status", "", home).Output);
        Assert.Equal(1, Programs.Run("WindowsGaming", "gamebar toggle", "", home).Code);
    }

    /// <summary>Holds menu (bit 4) on both the XInput and the SDL pad; only the mask's backend answers.</summary>
    [Theory]
    [InlineData("menu")]
    [InlineData("custom-sdl-16")]
    public void WatchPrintsPressedOnceForAHeldCombination(string button)
    {
        Press(0, 0, 0);
        using (Process watch = Programs.Start("WindowsGaming", "watch " + button + " 200", "STUB_PADS=" + pads))
        {
            // Closing standard input ends the watch, so ReadToEnd returns only once the child
            // exits.
            Assert.Equal("ready", watch.StandardOutput.ReadLine());
            Thread.Sleep(600);
            // Value 16 is menu, so a press on the XInput and the SDL pad lets either mask match
            // its own backend.
            Press(16, 0, 16);
            Thread.Sleep(1000);
            Press(0, 0, 0);
            watch.StandardInput.Close();
            Assert.Equal("pressed\n", watch.StandardOutput.ReadToEnd());
            watch.WaitForExit();
            Assert.Equal(0, watch.ExitCode);
        }
    }

    [Fact]
    public void ControllersListsEachSdlPad()
    {
        Press(0, 0, 0);
        var run = Programs.Run("WindowsGaming", "controllers", "", "STUB_PADS=" + pads);
        // Only the sdl pad is listed. The xinput and raw pads are left out.
        Assert.Equal("Pad_Three (15 buttons)\n", run.Output);
    }

    [Fact]
    public void CapturePrintsTheCombinationOfEachBackend()
    {
        // Each tuple presses one backend alone and gives the combination text capture should print
        // for it.
        foreach (var press in new[] { (272L, 0L, 0L, "custom-272"), (0, 5, 0, "custom-joy-5"), (0, 0, 9, "custom-sdl-9") })
        {
            Press(0, 0, 0);
            using (Process capture = Programs.Start("WindowsGaming", "capture", "STUB_PADS=" + pads))
            {
                Thread.Sleep(2500);
                Press(press.Item1, press.Item2, press.Item3);
                Thread.Sleep(700);
                Press(0, 0, 0);
                Assert.Equal(press.Item4 + "\n", capture.StandardOutput.ReadToEnd());
                capture.WaitForExit();
                Assert.Equal(0, capture.ExitCode);
            }
        }
        // An empty STUB_PADS makes capture exit with code 1.
        Assert.Equal(1, Programs.Run("WindowsGaming", "capture", "", "STUB_PADS=").Code);
    }
}
