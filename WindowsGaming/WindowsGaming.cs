/*
 * Reads controller buttons into one 64-bit mask per slot and serves the command-line helpers.
 * Slots 0 to 3 use XInput, slots 4 to 19 use a refreshed table of Windows.Gaming.Input raw
 * controllers, and slots 20 to 35 go to SdlControllers.Read. ButtonMask turns a setting name into
 * the mask that Matches compares. In that mask, raw-controller bits sit above the XInput bits and
 * SDL masks carry a high flag bit. Watch and Capture poll every slot through ReadButtons, and
 * GameBar saves, clears or restores three per-user registry values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Gaming.Input;

internal static class WindowsGaming {
	/// <summary>
	/// Matches the 16-byte native XINPUT_STATE, naming only the button word and the two trigger
	/// bytes at their native offsets.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	private struct PadState {
		[FieldOffset(4)]
		public ushort Buttons;
		[FieldOffset(6)]
		public byte LeftTrigger;
		[FieldOffset(7)]
		public byte RightTrigger;
	}

	private sealed class Reader {
		internal RawGameController Pad;
		internal bool[] Buttons;
		internal double[] Axes;
		internal GameControllerSwitchPosition[] Hats;
	}

	[DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
	private static extern uint XInputGetState(uint slot, out PadState state);

	[DllImport("xinput1_4.dll", EntryPoint = "#100")]
	private static extern uint GetExtendedState(uint slot, out PadState state);

	/// <summary>
	/// Entry i serves slot i + 4 and keeps its index for as long as its device stays in the device
	/// list.
	/// </summary>
	private static readonly Reader[] readers = new Reader[16];
	private static long refreshAfter = -1;
	private static readonly Stopwatch devicesClock = Stopwatch.StartNew();
	/// <summary>
	/// Rescans at most every 500 ms. It drops entries whose controller object has left the list,
	/// then gives each new controller the lowest free entry; controllers beyond 16 wait until an
	/// entry frees up.
	/// </summary>
	private static void RefreshReaders() {
		if (devicesClock.ElapsedMilliseconds < refreshAfter) return;
		refreshAfter = devicesClock.ElapsedMilliseconds + 500;
		var devices = RawGameController.RawGameControllers;
		for (int i = 0; i < readers.Length; i++) {
			if (readers[i] != null) {
				bool available = false;
				foreach (var pad in devices) {
					available |= ReferenceEquals(pad, readers[i].Pad);
				}
				if (!available) readers[i] = null;
			}
		}

		foreach (var pad in devices) {
			if (Array.Exists(readers, r => r != null && ReferenceEquals(r.Pad, pad))) continue;
			int free = Array.IndexOf(readers, null);
			if (free < 0) break;
			readers[free] = new Reader {
				Pad = pad,
				Buttons = new bool[pad.ButtonCount],
				Axes = new double[pad.AxisCount],
				Hats = new GameControllerSwitchPosition[pad.SwitchCount]
			};
		}
	}

	/// <summary>
	/// Fires once per press after a match has lasted duration ms. Only a poll that sees the slot
	/// connected and not matching arms it, so a combination held at startup or at connect never
	/// fires. Example: with the slot armed, duration 2000 and a match first seen at 1000, it fires
	/// on the poll where now reaches 3000, then stays silent until the match is released.
	/// </summary>
	internal sealed class ButtonHold {
		private readonly long[] since = new long[Slots];
		private readonly bool[] armed = new bool[Slots];
		public bool Poll(uint slot, bool connected, bool down,
			long now, int duration) {
			if (!connected || !down) {
				armed[slot] = connected;
				since[slot] = -1;
				return false;
			}
			if (!armed[slot]) return false;
			if (since[slot] < 0) since[slot] = now;
			if (now - since[slot] < duration) return false;
			armed[slot] = false;
			return true;
		}
	}

	/// <summary>
	/// Sets result to 0 only when the slot answered. XInput readings keep bits 0 to 15 plus bits 16
	/// and 17 for triggers at 128 or more, filtered by Supported. Raw controllers give up to 32
	/// buttons and four hat bits, all shifted left by 18.
	/// </summary>
	internal static long ReadButtons(uint slot, out uint result) {
		if (slot >= 20) return SdlControllers.Read((int)slot - 20, out result);
		if (slot >= 4) {
			result = 1;
			try {
				RefreshReaders();
				var reader = readers[slot - 4];
				if (reader == null) return 0;
				reader.Pad.GetCurrentReading(reader.Buttons, reader.Hats, reader.Axes);
				long joystick = 0;
				for (int i = 0; i < Math.Min(32, reader.Buttons.Length); i++) {
					if (reader.Buttons[i]) joystick |= 1L << i;
				}
				// After subtracting 1, hat / 2 picks up, right, down or left as bits 32 to 35, and
				// odd diagonals add the next direction clockwise. Example: UpLeft is 8, so hat is
				// 7, giving bit 35 and bit 32.
				if (reader.Hats.Length > 0 &&
					reader.Hats[0] > GameControllerSwitchPosition.Center) {
					int hat = (int)reader.Hats[0] - 1;
					joystick |= 1L << (32 + hat / 2);
					if ((hat & 1) != 0) joystick |= 1L << (32 + (hat / 2 + 1) % 4);
				}
				result = 0;
				return joystick << JoystickShift;
			} catch (COMException) { return 0; }
		}
		PadState pad;
		// Tries the ordinal-only export first and falls back to XInputGetState when the DLL lacks
		// it.
		try { result = GetExtendedState(slot, out pad); }
		catch (EntryPointNotFoundException) { result = XInputGetState(slot, out pad); }
		return (pad.Buttons |
			(pad.LeftTrigger >= 128 ? 0x10000 : 0) |
			(pad.RightTrigger >= 128 ? 0x20000 : 0)) & Supported;
	}
	internal const int Slots = 36;
	private const int Supported = 260095;
	private const int JoystickShift = 18;
	private const long SdlFlag = SdlControllers.BindingTag;

	/// <summary>
	/// Waits up to 12 s and locks onto the first slot pressed after that slot was seen idle. It
	/// prints the combination as soon as any recorded button is let go. Example: bit 8 (256) then
	/// bit 4 (16) make 272; releasing bit 4 reads 256, and 256 &amp; 272 ≠ 272, so custom-272 is
	/// printed in the format ButtonMask reads.
	/// </summary>
	private static void Capture() {
		var released = new bool[Slots];
		int slot = -1;
		long last = 0;
		var clock = Stopwatch.StartNew();
		while (clock.ElapsedMilliseconds < 12000) {
			for (uint i = 0; i < released.Length; i++) {
				if (slot >= 0 && slot != i) continue;
				uint result;
				long current = ReadButtons(i, out result);
				if (result != 0) {
					released[i] = false;
					if (slot == i) { slot = -1; last = 0; }
				} else if (slot == i) {
					if ((current & last) != last) {
						Console.WriteLine(i >= 20 ? "custom-sdl-" + last
							: i < 4 ? "custom-" + last
							: "custom-joy-" + (last >> JoystickShift));
						return;
					}
					last = current;
				} else if (current == 0) {
					released[i] = true;
				} else if (released[i]) {
					slot = (int)i; last = current;
				}
			}
			Thread.Sleep(20);
		}
		throw new InvalidOperationException("No button detected. Connect a controller recognized by Windows and try again.");
	}

	/// <summary>
	/// Throws ArgumentException on bad input. custom-sdl- values gain SdlFlag. custom-joy- values
	/// must fit 36 bits and are shifted by 18, so custom-joy-3 becomes 786432. Plain custom- values
	/// may use only Supported bits.
	/// </summary>
	internal static long ButtonMask(string button) {
		long sdl;
		if (button.StartsWith("custom-sdl-")) {
			if (!long.TryParse(button.Substring(11), out sdl) ||
				sdl <= 0 || sdl >= 1L << 38)
				throw new ArgumentException("Invalid controller combination.");
			return SdlFlag | sdl;
		}
		long joystick;
		if (button.StartsWith("custom-joy-")) {
			if (!long.TryParse(button.Substring(11), out joystick) ||
				joystick <= 0 || joystick >= 1L << 36)
				throw new ArgumentException("Invalid joystick combination.");
			return joystick << JoystickShift;
		}
		int mask;
		switch (button) {
		case "guide": mask = 1 << 10; break;
		case "menu": mask = 1 << 4; break;
		case "view": mask = 1 << 5; break;
		case "view-menu": mask = (1 << 4) | (1 << 5); break;
		case "panic-bumpers-menu": mask = (1 << 4) | (1 << 8) | (1 << 9); break;
		case "panic-bumpers-view": mask = (1 << 5) | (1 << 8) | (1 << 9); break;
		default:
			if (!button.StartsWith("custom-") || !int.TryParse(button.Substring(7), out mask) || mask <= 0 || (mask & Supported) != mask)
				throw new ArgumentException("Unknown controller button.");
			break;
		}
		return mask;
	}

	// SDL readings belong to the SDL backend only; they never trigger a session.
	internal static bool Matches(uint slot, long buttons, long mask) {
		bool sdl = (mask & SdlFlag) != 0;
		if (sdl != (slot >= 20) || mask == 0) return false;
		mask &= ~SdlFlag;
		return (buttons & mask) == mask;
	}

	/// <summary>
	/// Prints ready after the first pass and pressed each time ButtonHold fires, polling every 60
	/// ms until standard input reaches its end. Slots that do not answer are retried a second
	/// later.
	/// </summary>
	private static void Watch(string button, int holdMs) {
		long mask = ButtonMask(button);
		var hold = new ButtonHold();
		var next = new long[Slots];
		var clock = Stopwatch.StartNew();
		using (var stopped = new ManualResetEvent(false)) {
			new Thread(() => { Console.In.ReadToEnd(); stopped.Set(); })
				{ IsBackground = true }.Start();
			bool ready = false;
			do {
				for (uint i = 0; i < next.Length; i++) {
					if (clock.ElapsedMilliseconds < next[i]) continue;
					uint result;
					bool pressed = Matches(i, ReadButtons(i, out result), mask);
					if (hold.Poll(i, result == 0, pressed,
						clock.ElapsedMilliseconds, holdMs)) {
						Console.WriteLine("pressed");
					}
					if (result != 0) next[i] = clock.ElapsedMilliseconds + 1000;
				}
				if (!ready) { Console.WriteLine("ready"); ready = true; }
			} while (!stopped.WaitOne(60));
		}
	}

	private static readonly string[] Paths = {
		@"Software\Microsoft\Windows\CurrentVersion\GameDVR",
		@"System\GameConfigStore",
		@"Software\Microsoft\GameBar" },
		Names = { "AppCaptureEnabled", "GameDVR_Enabled", "UseNexusForGameBarEnabled" };
	private static string[] ReadValues() {
		var values = new string[Names.Length];
		for (int i = 0; i < Names.Length; i++) {
			using (var key = Registry.CurrentUser.OpenSubKey(Paths[i])) {
				object value = key == null ? null : key.GetValue(Names[i]);
				if (value != null && !(value is int))
					throw new InvalidOperationException("Unexpected Windows Game Bar setting type.");
				values[i] = value == null ? "unset" : value.ToString();
			}
		}
		return values;
	}

	private static void WriteValues(string[] values) {
		for (int i = 0; i < Names.Length; i++) {
			using (var key = Registry.CurrentUser.CreateSubKey(Paths[i])) {
				if (values[i] == "unset") key.DeleteValue(Names[i], false);
				else key.SetValue(Names[i], int.Parse(values[i]), RegistryValueKind.DWord);
			}
		}
	}

	/// <summary>
	/// status prints off only when all three values are 0, so an unset value counts as on. disable
	/// saves the current values only if no copy exists yet, so repeating it keeps the first
	/// originals. restore writes the saved copy, or 1s when there is none, then deletes the copy. A
	/// failed write puts back the values read at the start.
	/// </summary>
	private static void GameBar(string action) {
		const string Backup = @"Software\Steamed\GameBar";
		var values = ReadValues();
		if (action == "status") {
			Console.WriteLine(Array.TrueForAll(values, v => v == "0") ? "off" : "on");
			return;
		}
		bool disable = action == "disable";
		if (!disable && action != "restore")
			throw new ArgumentException("Unknown Game Bar setting.");
		using (var backup = Registry.CurrentUser.CreateSubKey(Backup)) {
			var original = backup.GetValue("Original") as string[];
			if (disable && original == null)
				backup.SetValue("Original", values, RegistryValueKind.MultiString);
			string[] target = disable ? new[] { "0", "0", "0" } : (original ?? new[] { "1", "1", "1" });
			if (target.Length != Names.Length)
				throw new InvalidOperationException("Invalid saved Game Bar settings.");
			try { WriteValues(target); }
			catch { WriteValues(values); throw; }
			if (!disable) backup.DeleteValue("Original", false);
		}
	}

	/// <returns>0 success, 1 failure, 2 usage.</returns>
	public static int Main(string[] args) {
		try {
			if (args.Length == 2 || args.Length == 3) {
				if (args[0] == "watch") {
					Watch(args[1], args.Length == 3 ? int.Parse(args[2]) : 0);
					return 0;
				}
			}
			if (args.Length == 1 && args[0] == "controllers") { SdlControllers.List(); return 0; }
			if (args.Length == 1 && args[0] == "capture") { Capture(); return 0; }
			if (args.Length == 2 && args[0] == "gamebar") { GameBar(args[1]); return 0; }
			return 2;
		} catch (Exception problem) {
			Console.Error.WriteLine(problem.Message);
			return 1;
		}
	}
}
