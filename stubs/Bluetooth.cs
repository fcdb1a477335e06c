/*
 * Stand-in for the Windows Runtime namespaces Windows.Foundation, Windows.Devices.Bluetooth and
 * Windows.Devices.Enumeration (Windows.winmd), with the members that ControllerBluetooth calls.
 * Devices are the lines of the file named by STUB_BLUETOOTH (HOST.md): kind address paired
 * connected major minor appearance pairable name. A `denied` line refuses access, as Windows does
 * when apps may not use Bluetooth; pairing and unpairing rewrite the paired column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Started = 0, Completed = 1, Canceled = 2, Error = 3
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>Runs its work on the thread pool; Completed is called once it ends, at once if it has.</summary>
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> work;
        private AsyncOperationCompletedHandler<TResult> completed;

        internal Operation(Func<TResult> work)
        {
            this.work = Task.Run(work);
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            // Each assignment in this stub adds another continuation, and Canceled is never
            // reported. Windows lets Completed be set only once and fails a second assignment.
            set
            {
                completed = value;
                work.ContinueWith(done => value(this, done.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed));
            }
        }

        /// <summary>
        /// Here it blocks until the work ends and rethrows its exception, whereas Windows fails a
        /// GetResults call made before the operation has completed.
        /// </summary>
        public TResult GetResults()
        {
            return work.GetAwaiter().GetResult();
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothDevice : IDisposable
    {
        internal const string Protocol = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";

        public DeviceInformation DeviceInformation { get; internal set; }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceRecord.Selector(Protocol, pairingState);
        }

        /// <summary>Gives null when no classic device has the address.</summary>
        public static IAsyncOperation<BluetoothDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            DeviceRecord found = DeviceRecord.All().FirstOrDefault(d => d.Kind == "classic" && d.Address == bluetoothAddress);
            return new Operation<BluetoothDevice>(() => found == null ? null
                : new BluetoothDevice { DeviceInformation = new DeviceInformation(found) });
        }

        public void Dispose()
        {
        }
    }

    public sealed class BluetoothLEDevice
    {
        internal const string Protocol = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}";

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceRecord.Selector(Protocol, pairingState);
        }
    }

    /// <summary>One line of the device file.</summary>
    internal sealed class DeviceRecord
    {
        internal string Kind, Name;
        internal ulong Address;
        internal bool Paired, Connected, Pairable;
        internal int Major, Minor, Appearance;

        internal string Id
        {
            get { return (Kind == "le" ? "BluetoothLE#" : "Bluetooth#") + Address.ToString("X12"); }
        }

        internal static string Selector(string protocol, bool paired)
        {
            return "System.Devices.Aep.ProtocolId:=\"" + protocol + "\" AND System.Devices.Aep.IsPaired:="
                + "System.StructuredQueryType.Boolean#" + (paired ? "True" : "False");
        }

        internal static List<DeviceRecord> All()
        {
            string[][] lines = StubFile.Lines("STUB_BLUETOOTH", "denied", "classic", "le");
            if (lines.Any(f => f[0] == "denied")) throw new UnauthorizedAccessException("Access is denied.");
            return lines
                .Select(f => new DeviceRecord
                {
                    Kind = f[0], Address = Convert.ToUInt64(f[1], 16), Paired = f[2] == "1", Connected = f[3] == "1",
                    Major = (int)StubFile.Number(f[4]), Minor = (int)StubFile.Number(f[5]),
                    Appearance = (int)StubFile.Number(f[6]), Pairable = f[7] == "1", Name = string.Join(" ", f.Skip(8))
                }).ToList();
        }

        internal void SetPaired(bool paired)
        {
            StubFile.SetThird("STUB_BLUETOOTH", Kind, Address.ToString("X12"), paired ? "1" : "0");
            Paired = paired;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    using Windows.Devices.Bluetooth;

    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public enum DeviceWatcherStatus
    {
        Created = 0, Started = 1, EnumerationCompleted = 2, Stopping = 3, Stopped = 4
    }

    [Flags]
    public enum DevicePairingKinds : uint
    {
        None = 0, ConfirmOnly = 1
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0, NotReadyToPair = 1, AlreadyPaired = 3, RejectedByHandler = 17
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired = 0, AlreadyUnpaired = 1
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal DeviceInformation(DeviceRecord device)
        {
            Id = device.Id;
            Name = device.Name;
            Pairing = new DeviceInformationPairing(device);
            properties["System.Devices.Aep.IsConnected"] = device.Connected;
            if (device.Kind == "le") properties["System.Devices.Aep.Bluetooth.Le.Appearance"] = (ushort)device.Appearance;
            else
            {
                properties["System.Devices.Aep.Bluetooth.Cod.Major"] = (byte)device.Major;
                properties["System.Devices.Aep.Bluetooth.Cod.Minor"] = (byte)device.Minor;
            }
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; private set; }
        public IReadOnlyDictionary<string, object> Properties { get { return properties; } }

        /// <summary>The stand-in's watcher raises no Updated, so there is never an update to apply.</summary>
        public void Update(DeviceInformationUpdate updateInfo)
        {
        }

        /// <summary>
        /// additionalProperties and kind are ignored in this stub, so every device gets all the
        /// properties its record fills. Windows uses kind to choose what is enumerated and adds
        /// only the listed properties.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter);
        }

        /// <summary>Gives null when no device has the id.</summary>
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            DeviceRecord found = DeviceRecord.All().FirstOrDefault(d => d.Id == deviceId);
            return new Operation<DeviceInformation>(() => found == null ? null : new DeviceInformation(found));
        }
    }

    /// <summary>
    /// Start raises Added for each device of the selector's radio and pairing state, then
    /// EnumerationCompleted, from another thread; Stop raises Stopped.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string filter;

        internal DeviceWatcher(string filter)
        {
            this.filter = filter;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public DeviceWatcherStatus Status { get; private set; }

        /// <summary>
        /// This stub starts from any status and reads only the protocol id and a trailing `#True`
        /// from the filter. Windows throws when Start is called on a watcher that is already
        /// started.
        /// </summary>
        public void Start()
        {
            string kind = filter.Contains(BluetoothLEDevice.Protocol) ? "le" : "classic";
            bool paired = filter.EndsWith("#True");
            List<DeviceRecord> found = DeviceRecord.All().Where(d => d.Kind == kind && d.Paired == paired).ToList();
            Status = DeviceWatcherStatus.Started;
            Task.Run(() =>
            {
                foreach (DeviceRecord device in found) Added?.Invoke(this, new DeviceInformation(device));
                Status = DeviceWatcherStatus.EnumerationCompleted;
                EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            Status = DeviceWatcherStatus.Stopping;
            Task.Run(() =>
            {
                Status = DeviceWatcherStatus.Stopped;
                Stopped?.Invoke(this, null);
            });
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly DeviceRecord device;

        internal DeviceInformationPairing(DeviceRecord device)
        {
            this.device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool IsPaired { get { return device.Paired; } }
        public bool CanPair { get { return device.Pairable; } }
        public DeviceInformationCustomPairing Custom { get; private set; }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return new Operation<DeviceUnpairingResult>(() =>
            {
                if (!device.Paired) return new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.AlreadyUnpaired };
                device.SetPaired(false);
                return new DeviceUnpairingResult { Status = DeviceUnpairingResultStatus.Unpaired };
            });
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly DeviceRecord device;

        internal DeviceInformationCustomPairing(DeviceRecord device)
        {
            this.device = device;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>Asks the handler to confirm; pairs when it accepts and the device is pairable.</summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            // pairingKindsSupported is ignored and the request always carries ConfirmOnly, whereas
            // Windows raises PairingRequested only with a kind allowed by that argument.
            return new Operation<DevicePairingResult>(() =>
            {
                if (device.Paired) return new DevicePairingResult { Status = DevicePairingResultStatus.AlreadyPaired };
                var request = new DevicePairingRequestedEventArgs { PairingKind = DevicePairingKinds.ConfirmOnly };
                PairingRequested?.Invoke(this, request);
                if (!request.Accepted) return new DevicePairingResult { Status = DevicePairingResultStatus.RejectedByHandler };
                if (!device.Pairable) return new DevicePairingResult { Status = DevicePairingResultStatus.NotReadyToPair };
                device.SetPaired(true);
                return new DevicePairingResult { Status = DevicePairingResultStatus.Paired };
            });
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal bool Accepted;

        public DevicePairingKinds PairingKind { get; internal set; }

        public void Accept()
        {
            Accepted = true;
        }
    }

    public sealed class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }
}
