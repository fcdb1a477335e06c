/*
 * Lists nearby game controllers as JSON, or pairs or unpairs one, through Windows Runtime
 * Bluetooth APIs. Main reads the action from the single argument, Run dispatches on it, and any
 * exception becomes a message on the error stream with exit code 1. A scan runs four device
 * watchers at once, one per pairing state and radio type, and keeps only endpoints that Controller
 * accepts. Pair and unpair read the device id from standard input. Ids starting with "classic-" go
 * through ClassicControllers, with a Windows Runtime pairing attempt first; other ids are handled
 * only through Windows Runtime pairing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

internal static class ControllerBluetooth
{
    private const string Connected = "System.Devices.Aep.IsConnected";
    private const string Minor = "System.Devices.Aep.Bluetooth.Cod.Minor";
    private const string Major = "System.Devices.Aep.Bluetooth.Cod.Major";
    private const string Appearance = "System.Devices.Aep.Bluetooth.Le.Appearance";

    /// <summary>
    /// Requested with every watcher and lookup, so that Property can read these keys from the
    /// returned DeviceInformation.
    /// </summary>
    private static readonly string[] properties = {
        Connected, Minor, Major, Appearance
    };

    /// <summary>
    /// Returns 0 when the key is missing or null. Convert.ToInt32 turns the boolean IsConnected
    /// value into 1 or 0.
    /// </summary>
    private static int Property(DeviceInformation d, string key)
    {
        object value;
        if (!d.Properties.TryGetValue(key, out value) || value == null) return 0;
        return Convert.ToInt32(value);
    }

    internal static bool ControllerName(string name)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(name ?? "",
            "controller|gamepad|joystick|dualshock|dualsense|joy.con|8bitdo|xbox|gamesir|gulikit|arcade stick",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private static bool Controller(DeviceInformation d)
    {
        // Only the low four bits of the minor class are compared; for example, a raw minor of 0x12
        // gives 2.
        int minor = Property(d, Minor) & 0x0f;
        return (Property(d, Major) == 5 && (minor == 1 || minor == 2))
            || Property(d, Appearance) == 0x3c3
            || Property(d, Appearance) == 0x3c4
            || ControllerName(d.Name);
    }

    /// <summary>
    /// Collects endpoints in a dictionary keyed by id, so a repeated Added replaces the earlier
    /// entry. The handlers run on other threads, so each one locks the dictionary.
    /// </summary>
    private static async Task<object[]> Scan(string query)
    {
        var devices = new Dictionary<string, DeviceInformation>();
        var watcher = DeviceInformation.CreateWatcher(
            query, properties, DeviceInformationKind.AssociationEndpoint);
        var ready = new TaskCompletionSource<bool>();

        watcher.Added += (_, d) =>
        {
            lock (devices) { devices[d.Id] = d; }
        };
        watcher.Updated += (_, u) =>
        {
            DeviceInformation d;
            lock (devices) { if (devices.TryGetValue(u.Id, out d)) d.Update(u); }
        };
        watcher.Removed += (_, u) =>
        {
            lock (devices) { devices.Remove(u.Id); }
        };
        watcher.EnumerationCompleted += (_, __) => ready.TrySetResult(true);
        watcher.Stopped += (_, __) => ready.TrySetResult(false);
        watcher.Start();

        try
        {
            // Waits up to 9 seconds for enumeration. If the delay finishes first, the scan goes on
            // with whatever has been found so far.
            Task finished = await Task.WhenAny(
                ready.Task, Task.Delay(9000));
            // A false result comes from Stopped, meaning the watcher ended before enumeration
            // completed.
            if (finished == ready.Task && !ready.Task.Result)
            {
                throw new Exception(
                    "Bluetooth discovery stopped. Check your Bluetooth adapter.");
            }
            // Keeps the watcher running for 2 more seconds, so late Added and Updated events still
            // reach the dictionary before filtering.
            await Task.Delay(2000);
            lock (devices)
            {
                return devices.Values.Where(Controller).Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    paired = d.Pairing.IsPaired,
                    connected = Property(d, Connected) != 0
                }).ToArray<object>();
            }
        }
        finally
        {
            // Stop is called only in these two states; the finally block also runs when the scan
            // throws.
            if (watcher.Status == DeviceWatcherStatus.Started
                || watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
        }
    }

    /// <summary>
    /// Wraps a Windows Runtime operation in a Task. GetResults throws when the operation failed or
    /// was cancelled, and that exception faults the task. RunContinuationsAsynchronously keeps
    /// awaiting code from running inline on the completion callback.
    /// </summary>
    private static Task<T> Complete<T>(Windows.Foundation.IAsyncOperation<T> op)
    {
        var done = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        op.Completed = (result, status) =>
        {
            try { done.TrySetResult(result.GetResults()); }
            catch (Exception ex) { done.TrySetException(ex); }
        };
        return done.Task;
    }

    private static async Task<object> Run(string action)
    {
        if (action == "scan")
        {
            try
            {
                // All four scans run at the same time, and their results are joined in order. Each
                // scan uses its own dictionary, so a device found by two scans is listed twice.
                object[][] groups = await Task.WhenAll(
                    Scan(BluetoothDevice.GetDeviceSelectorFromPairingState(true)),
                    Scan(BluetoothDevice.GetDeviceSelectorFromPairingState(false)),
                    Scan(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)),
                    Scan(BluetoothLEDevice.GetDeviceSelectorFromPairingState(false)));
                return groups.SelectMany(group => group).ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                // If any scan is refused with UnauthorizedAccessException, the whole result comes
                // from ClassicControllers.Scan instead.
                return ClassicControllers.Scan();
            }
        }
        if (action != "pair" && action != "unpair") throw new Exception("Unknown Bluetooth action.");

        string id = Console.ReadLine();
        if (id != null && id.StartsWith("classic-"))
        {
            // The rest of the id is read as hexadecimal; "classic-001A7DDA7113" gives the address
            // 0x001A7DDA7113.
            ulong classicAddress = Convert.ToUInt64(id.Substring(8), 16);
            if (action == "unpair")
            {
                ClassicControllers.Unpair(classicAddress);
                return true;
            }
            using (var dialog = new PairDialog(
                ClassicControllers.NameForAddress(classicAddress)))
            {
                // Windows Runtime pairing is tried first. A null device, a device that cannot
                // pair, or an access error falls through to ClassicControllers.Pair. Errors thrown
                // by Pair propagate.
                try
                {
                    BluetoothDevice device = await Complete(
                        BluetoothDevice.FromBluetoothAddressAsync(classicAddress));
                    if (device != null)
                    {
                        using (device)
                        {
                            DeviceInformationPairing pairing = device.DeviceInformation.Pairing;
                            if (pairing.IsPaired) return true;
                            if (pairing.CanPair)
                            {
                                await Pair(pairing);
                                return true;
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                ClassicControllers.Pair(classicAddress);
                return true;
            }
        }

        DeviceInformation info = await Complete(
            DeviceInformation.CreateFromIdAsync(id, properties,
                DeviceInformationKind.AssociationEndpoint));
        // The device is looked up again and checked with Controller, so an id that no longer
        // resolves to a controller is rejected.
        if (info == null || !Controller(info)) throw new Exception("Controller is no longer available.");
        if (action == "unpair")
        {
            DeviceUnpairingResult result = await Complete(info.Pairing.UnpairAsync());
            // AlreadyUnpaired counts as success, so unpairing twice does not fail.
            if (result.Status != DeviceUnpairingResultStatus.Unpaired
                && result.Status != DeviceUnpairingResultStatus.AlreadyUnpaired)
            {
                throw new Exception(result.Status.ToString());
            }
            return true;
        }
        // An already-paired device returns true without opening the dialog.
        if (!info.Pairing.IsPaired)
        {
            using (var dialog = new PairDialog(info.Name))
            {
                await Pair(info.Pairing);
            }
        }
        return true;
    }

    private static async Task Pair(DeviceInformationPairing pairing)
    {
        DeviceInformationCustomPairing custom = pairing.Custom;
        // The handler is attached before PairAsync is called. It accepts only confirm-only
        // requests; any other pairing kind is left unaccepted.
        custom.PairingRequested += (_, e) =>
        {
            if (e.PairingKind == DevicePairingKinds.ConfirmOnly) e.Accept();
        };
        DevicePairingResult result = await Complete(
            custom.PairAsync(DevicePairingKinds.ConfirmOnly));
        if (result.Status != DevicePairingResultStatus.Paired
            && result.Status != DevicePairingResultStatus.AlreadyPaired)
        {
            throw new Exception("Windows pairing returned " + result.Status
                + ". Put the controller back in pairing mode and retry.");
        }
    }

    public static int Main(string[] args)
    {
        try
        {
            // UTF-8 without a byte-order mark, so the JSON on standard output starts directly with
            // its first character.
            Console.OutputEncoding = new UTF8Encoding(false);
            // Single throws unless there is exactly one argument, and that exception is reported
            // like any other. GetResult rethrows the original exception rather than an
            // AggregateException. Scan prints an array of objects; pair and unpair print true.
            Console.WriteLine(new JavaScriptSerializer()
                .Serialize(Run(args.Single()).GetAwaiter().GetResult()));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
