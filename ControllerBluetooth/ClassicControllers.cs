/*
 * Finds, pairs and unpairs classic Bluetooth controllers through the Win32 Bluetooth API in
 * bthprops.cpl, for when Windows Runtime Bluetooth is refused or cannot pair. Scan returns the
 * same shape as ControllerBluetooth's scan, with "classic-" ids that Run turns back into
 * addresses. A call that fails throws a Win32Exception with the Windows error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal static class ClassicControllers
{
    private const int NoMoreItems = 259;
    private const int NotFound = 1168;

    /// <summary>
    /// The Human Interface Device service, which must be on for the controller to send input.
    /// </summary>
    private static readonly Guid HumanInterfaceDevice = new Guid("00001124-0000-1000-8000-00805f9b34fb");

    [StructLayout(LayoutKind.Sequential)]
    private struct SearchParams
    {
        public int Size;
        public bool ReturnAuthenticated, ReturnRemembered, ReturnUnknown, ReturnConnected, IssueInquiry;
        public byte TimeoutMultiplier;
        public IntPtr Radio;
    }

    /// <summary>
    /// BLUETOOTH_DEVICE_INFO: 560 bytes, the name being 248 UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInfo
    {
        public int Size;
        public ulong Address;
        public uint ClassOfDevice;
        public bool Connected, Remembered, Authenticated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public ushort[] LastSeenAndUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string Name;
    }

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstDevice(ref SearchParams search, ref DeviceInfo info);
    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindNextDevice(IntPtr find, ref DeviceInfo info);
    [DllImport("bthprops.cpl")]
    private static extern bool BluetoothFindDeviceClose(IntPtr find);
    [DllImport("bthprops.cpl")]
    private static extern int BluetoothGetDeviceInfo(IntPtr radio, ref DeviceInfo info);
    [DllImport("bthprops.cpl")]
    private static extern int BluetoothAuthenticateDeviceEx(IntPtr window, IntPtr radio, ref DeviceInfo info, IntPtr outOfBand, int requirements);
    [DllImport("bthprops.cpl")]
    private static extern int BluetoothSetServiceState(IntPtr radio, ref DeviceInfo info, ref Guid service, int flags);
    [DllImport("bthprops.cpl")]
    private static extern int BluetoothRemoveDevice(ref ulong address);

    private static DeviceInfo NewInfo(ulong address)
    {
        return new DeviceInfo { Size = Marshal.SizeOf(typeof(DeviceInfo)), Address = address };
    }

    /// <summary>
    /// Looks the device up; throws when Windows does not know the address.
    /// </summary>
    private static DeviceInfo Info(ulong address)
    {
        DeviceInfo info = NewInfo(address);
        int error = BluetoothGetDeviceInfo(IntPtr.Zero, ref info);
        if (error != 0) throw new Win32Exception(error);
        return info;
    }

    /// <summary>
    /// Lists remembered, connected and newly found devices, about five seconds of inquiry, and
    /// keeps the controllers: class of device major 5 (peripheral) with minor 1 or 2 (joystick or
    /// gamepad), or a name that ControllerBluetooth.ControllerName accepts.
    /// </summary>
    internal static object[] Scan()
    {
        var search = new SearchParams
        {
            Size = Marshal.SizeOf(typeof(SearchParams)),
            ReturnAuthenticated = true, ReturnRemembered = true, ReturnUnknown = true, ReturnConnected = true,
            IssueInquiry = true, TimeoutMultiplier = 4
        };
        var found = new List<object>();
        DeviceInfo info = NewInfo(0);
        IntPtr find = BluetoothFindFirstDevice(ref search, ref info);
        if (find == IntPtr.Zero)
        {
            int error = Marshal.GetLastWin32Error();
            if (error == NoMoreItems) return found.ToArray();
            throw new Win32Exception(error);
        }
        try
        {
            do
            {
                int major = (int)(info.ClassOfDevice >> 8) & 0x1f;
                int minor = (int)(info.ClassOfDevice >> 2) & 0x0f;
                if ((major == 5 && (minor == 1 || minor == 2)) || ControllerBluetooth.ControllerName(info.Name))
                {
                    found.Add(new
                    {
                        id = "classic-" + info.Address.ToString("X12"),
                        name = info.Name,
                        paired = info.Authenticated,
                        connected = info.Connected
                    });
                }
                info = NewInfo(0);
            }
            while (BluetoothFindNextDevice(find, ref info));
        }
        finally
        {
            BluetoothFindDeviceClose(find);
        }
        return found.ToArray();
    }

    /// <summary>
    /// Authenticates the device unless it already is, then turns its HID service on.
    /// </summary>
    internal static void Pair(ulong address)
    {
        DeviceInfo info = Info(address);
        int error = info.Authenticated ? 0
            : BluetoothAuthenticateDeviceEx(IntPtr.Zero, IntPtr.Zero, ref info, IntPtr.Zero, 0);
        if (error != 0) throw new Win32Exception(error);
        Guid service = HumanInterfaceDevice;
        // Flag 1 is BLUETOOTH_SERVICE_ENABLE.
        error = BluetoothSetServiceState(IntPtr.Zero, ref info, ref service, 1);
        if (error != 0) throw new Win32Exception(error);
    }

    /// <summary>
    /// Removes the device; one that Windows no longer knows is already unpaired, which counts as
    /// success.
    /// </summary>
    internal static void Unpair(ulong address)
    {
        int error = BluetoothRemoveDevice(ref address);
        if (error != 0 && error != NotFound) throw new Win32Exception(error);
    }

    internal static string NameForAddress(ulong address)
    {
        return Info(address).Name;
    }
}
