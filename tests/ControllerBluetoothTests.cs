/*
 * Runs ControllerBluetooth under Mono against a device file of its own with two classic and two LE
 * lines, and checks the JSON it prints, its exit codes and the paired column that pairing
 * rewrites. Appending a `denied` line makes the Windows Runtime calls refuse access, and from then
 * on scan output carries only `classic-` ids.
 */
using System.IO;
using Xunit;

public class ControllerBluetoothTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh file in a new temporary
    /// folder and starts from the four lines below.
    /// </summary>
    private readonly string devices = Path.Combine(Programs.NewFolder(), "bluetooth.txt");

    public ControllerBluetoothTests()
    {
        File.WriteAllText(devices,
            "# kind address paired connected major minor appearance pairable name\n"
            + "classic 001A7DDA7113 0 0 5 2 0 1 Wireless Controller\n"
            + "classic 001A7DDA7114 1 1 1 3 0 1 Laptop\n"
            + "le C0FFEE000001 1 1 0 0 0x3c4 1 Gamepad LE\n"
            + "le C0FFEE000002 0 0 0 0 0 0 Joy-Con (L)\n");
    }

    /// <summary>
    /// The action goes on the command line and the id plus a newline goes to standard input, so
    /// `scan` sends just an empty line.
    /// </summary>
    private (int Code, string Output, string Error) Run(string action, string id = "")
    {
        return Programs.Run("ControllerBluetooth", action, id + "\n", "STUB_BLUETOOTH=" + devices);
    }

    [Fact]
    public void ScanListsOnlyControllersAndFallsBackToClassicWhenRefused()
    {
        // The Laptop line (major 1, minor 3) is the only one left out, and Joy-Con (L) is kept
        // even though its major, minor and appearance are all 0.
        Assert.Equal("[{\"id\":\"Bluetooth#001A7DDA7113\",\"name\":\"Wireless Controller\",\"paired\":false,\"connected\":false},"
            + "{\"id\":\"BluetoothLE#C0FFEE000001\",\"name\":\"Gamepad LE\",\"paired\":true,\"connected\":true},"
            + "{\"id\":\"BluetoothLE#C0FFEE000002\",\"name\":\"Joy-Con (L)\",\"paired\":false,\"connected\":false}]\n", Run("scan").Output);
        File.AppendAllText(devices, "denied\n");
        // With access refused, the LE lines vanish and the classic controller comes back under a
        // `classic-` id built from the same twelve hex digits.
        Assert.Equal("[{\"id\":\"classic-001A7DDA7113\",\"name\":\"Wireless Controller\",\"paired\":false,\"connected\":false}]\n",
            Run("scan").Output);
    }

    [Fact]
    public void PairPairsWindowsRuntimeAndClassicIds()
    {
        Assert.Equal("true\n", Run("pair", "BluetoothLE#C0FFEE000001").Output);
        var failed = Run("pair", "BluetoothLE#C0FFEE000002");
        Assert.Equal(1, failed.Code);
        // Its pairable column is 0, so PairAsync reports NotReadyToPair and the program exits with
        // code 1, its message leading standard error.
        Assert.StartsWith("Windows pairing returned NotReadyToPair.", failed.Error);
        File.AppendAllText(devices, "denied\n");
        Assert.Equal("true\n", Run("pair", "classic-001A7DDA7113").Output);
        // The classic path set the paired column to 1 and left connected at 0.
        Assert.Contains("classic 001A7DDA7113 1 0", File.ReadAllText(devices));
        // Dropping `denied` and resetting paired to 0 lets the `Bluetooth#` id pair the same
        // device again from an unpaired state.
        File.WriteAllText(devices, File.ReadAllText(devices).Replace("denied\n", "").Replace("7113 1", "7113 0"));
        Assert.Equal("true\n", Run("pair", "Bluetooth#001A7DDA7113").Output);
        Assert.Contains("classic 001A7DDA7113 1 0", File.ReadAllText(devices));
    }

    [Fact]
    public void UnpairTwiceSucceedsAndAnUnknownIdFails()
    {
        Assert.Equal("true\n", Run("unpair", "BluetoothLE#C0FFEE000001").Output);
        // The second call sees AlreadyUnpaired and still prints true.
        Assert.Equal("true\n", Run("unpair", "BluetoothLE#C0FFEE000001").Output);
        Assert.Contains("le C0FFEE000001 0 1", File.ReadAllText(devices));
        // No line has this address, so the lookup finds nothing and the exit code is 1.
        Assert.Equal(1, Run("unpair", "Bluetooth#FFFFFFFFFFFF").Code);
    }
}
