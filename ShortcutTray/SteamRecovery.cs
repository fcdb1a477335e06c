/*
 * Closes a running game and restarts the launcher in gamepad mode, and separately polls game
 * controllers through SDL. Restart takes a named mutex, finds the launcher process in the current
 * session and hands it to Recover. Recover asks Games for the live game processes named in the
 * launcher's log, closes the focused or only game, then shuts the launcher down and starts it
 * again. Any failure ends in Toast, which blocks on its own message loop. SdlControllers keeps
 * shared static slot state: each Read or List call first runs Update, which lazily starts SDL and
 * rescans devices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Steam Big Picture emergency restart: close the foreground game if Steam tracks
// it, otherwise the only tracked game, then restart Steam in gamepad mode.
// Focus the game you want to close first.
internal static class SteamRecovery {
	[DllImport("user32.dll")]
	private static extern IntPtr GetForegroundWindow();
	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr window, out int pid);

	/// <summary>
	/// Lines that do not match are ignored. A line such as "[yyyy-MM-dd HH:mm:ss] AppID 123 adding
	/// PID 456" yields app "123", op "adding PID" and pid "456".
	/// </summary>
	private static readonly Regex record = new Regex(@"^\[(?<time>[\d-]+ [\d:]+)\] AppID (?<app>\d+) (?<op>adding PID|no longer tracking PID) (?<pid>\d+)\b");

	// TopMost toast in the corner of the cursor's screen; no taskbar button and no focus steal.
	internal static void Toast(string message) {
		// Application.Run blocks the calling thread until the timer closes the form, about 2.2 s
		// later; both objects are disposed afterwards.
		using (var box = new ToastWindow())
		using (var timer = new System.Windows.Forms.Timer()) {
			box.FormBorderStyle = FormBorderStyle.None;
			box.ShowInTaskbar = false;
			box.TopMost = true;
			box.BackColor = Color.FromArgb(27, 36, 53);
			box.ForeColor = Color.White;
			box.StartPosition = FormStartPosition.Manual;
			Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
			box.ClientSize = new Size(300, 62);
			// The corner sits 18 px inside the working area. With no border, Width is 300, so a
			// right edge at 1920 gives x = 1920 - 300 - 18 = 1602.
			box.Location = new Point(area.Right - box.Width - 18, area.Bottom - box.Height - 18);
			box.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(14, 0, 12, 0),
				TextAlign = ContentAlignment.MiddleLeft, Font = SystemFonts.MessageBoxFont });
			timer.Interval = 2200;
			timer.Tick += (sender, e) => {
				box.Close();
			};
			timer.Start();
			Application.Run(box);
		}
	}
	/// <summary>
	/// ShowWithoutActivation and the extra window styles together keep the toast from taking focus.
	/// </summary>
	private class ToastWindow : Form {
		protected override bool ShowWithoutActivation { get { return true; } }
		protected override CreateParams CreateParams {
			get {
				CreateParams parameters = base.CreateParams;
				parameters.ExStyle |= 0x08000000 | 0x00000080; // noactivate | toolwindow
				return parameters;
			}
		}
	}
	/// <summary>
	/// Process is set only for entries matched to a live process, and the caller owns it and must
	/// dispose it.
	/// </summary>
	private class GameProcess { public string App; public DateTime Time; public Process Process; }

	// Parse steam's game log: "adding PID" lines logged since Steam started track
	// that PID; "no longer tracking" removes it. Surviving PIDs are then
	// matched against live processes; the process start time guards PID reuse.
	private static List<GameProcess> Games(Process steam, string root) {
		// The dictionary is keyed by PID, so a later add replaces an earlier one and a removal
		// deletes it. Log order therefore decides the result.
		Dictionary<int, GameProcess> tracked = new Dictionary<int, GameProcess>();
		string log = Path.Combine(root, "logs", "gameprocess_log.txt");
		if (File.Exists(log)) {
			string line;
			// Sharing ReadWrite and Delete lets the log be read while the launcher keeps it open
			// for writing.
			using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (StreamReader reader = new StreamReader(stream))
				while ((line = reader.ReadLine()) != null) {
					Match match = record.Match(line);
					int pid;
					DateTime time;
					if (match.Success && Int32.TryParse(match.Groups["pid"].Value, out pid)) {
						// Removals apply whatever their timestamp. Adds count only from one second
						// before launcher start, since log times have whole seconds. Start
						// 10:00:00.4 gives a cutoff of 09:59:59.4, so a line stamped 10:00:00
						// passes and one stamped 09:59:59 does not.
						if (match.Groups["op"].Value == "no longer tracking PID") tracked.Remove(pid);
						else if (DateTime.TryParseExact(match.Groups["time"].Value, "yyyy-MM-dd HH:mm:ss",
								CultureInfo.InvariantCulture, DateTimeStyles.None, out time) && time >= steam.StartTime.AddSeconds(-1))
							tracked[pid] = new GameProcess { App = match.Groups["app"].Value, Time = time };
					}
				}
		}
		List<GameProcess> games = new List<GameProcess>();
		foreach (var entry in tracked) {
			Process process = null;
			try {
				process = Process.GetProcessById(entry.Key);
				// Reading Handle opens the process. It throws when the process can't be opened or
				// has exited, and the catch blocks below turn that into a skip.
				IntPtr ignored = process.Handle;
				// An entry is rejected if it runs in another session, if its start differs from
				// the log time by more than 3 s (a reused PID), or if it is the launcher itself.
				if (process.SessionId != steam.SessionId || Math.Abs((process.StartTime - entry.Value.Time).TotalSeconds) > 3 || process.Id == steam.Id)
					continue;
				entry.Value.Process = process;
				games.Add(entry.Value);
				// Clearing the local stops the finally block from disposing a process now owned by
				// the list.
				process = null;
			} catch (ArgumentException) {
			} catch (InvalidOperationException) {
			} catch (System.ComponentModel.Win32Exception) {
			} finally { if (process != null) process.Dispose(); }
		}
		return games;
	}

	private static void CloseGame(Process process) {
		// A polite window close comes first. The second HasExited check skips Kill when the game
		// ends just after the 1.2 s wait.
		if (process.HasExited) return;
		process.CloseMainWindow();
		if (!process.WaitForExit(1200) && !process.HasExited) { process.Kill(); process.WaitForExit(3000); }
	}

	internal static void Recover(Process steam) {
		string exe = steam.MainModule.FileName;
		List<GameProcess> games = Games(steam, Path.GetDirectoryName(exe));
		try {
			// The PID of the foreground window's owner; if it belongs to no tracked game, focused
			// stays null.
			int foreground; GetWindowThreadProcessId(GetForegroundWindow(), out foreground);
			GameProcess focused = games.Find(g => g.Process.Id == foreground);
			// Example: focus on an untracked window with tracked apps {10, 10} picks 10. With no
			// games, app is null and nothing is closed.
			string app = focused != null ? focused.App : games.Count > 0 ? games[0].App : null;
			// This throws before anything is closed, so the launcher is not restarted. Tracked
			// apps {10, 20} with neither focused end here.
			if (focused == null && games.Exists(g => g.App != app)) throw new InvalidOperationException("Focus the game you want to close and try again.");
			// Every process with the chosen app ID is closed, not just the focused one.
			foreach (GameProcess game in games) if (game.App == app) CloseGame(game.Process);
		} finally { foreach (GameProcess game in games) game.Process.Dispose(); }

		// The shutdown request gets 8 s to end the original launcher process, then Kill gets 5 s
		// more. If it is still alive, an exception skips the restart.
		using (Process shutdown = Process.Start(new ProcessStartInfo(exe, "-shutdown") { UseShellExecute = false }))
			if (!steam.WaitForExit(8000) && !steam.HasExited) {
				steam.Kill();
				if (!steam.WaitForExit(5000)) throw new InvalidOperationException("Steam is still closing.");
			}
		// The using block only releases the handle of the new launcher process.
		using (Process start = Process.Start(new ProcessStartInfo(exe, "-gamepadui") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false })) {}
	}

	internal static int Restart() {
		// The mutex is local to the session and prevents overlapping recoveries: a second request
		// returns 0 at once. An abandoned mutex is still acquired, so work continues.
		using (Mutex guard = new Mutex(false, @"Local\SteamedPanicRecovery")) {
			try { if (!guard.WaitOne(0)) return 0; } catch (AbandonedMutexException) {}
			try {
				int session = Process.GetCurrentProcess().SessionId;
				Process[] processes = Process.GetProcessesByName("steam");
				try {
					// Only a launcher in this session is used. If none is found, the shell opens
					// the launcher's URL instead.
					Process steam = Array.Find(processes, p => p.SessionId == session);
					if (steam != null) Recover(steam);
					else using (Process start = Process.Start(new ProcessStartInfo("steam://open/bigpicture") { UseShellExecute = true })) {}
				} finally { foreach (Process p in processes) p.Dispose(); }
				return 0;
			} catch (Exception error) {
				Toast("Recovery: " + error.Message);
				return 1;
			} finally { guard.ReleaseMutex(); }
		}
	}
}

// Reads SDL joysticks directly: up to 32 buttons and the first hat. Where SDL
// also opens a game controller for the device, its triggers count as buttons.
internal static class SdlControllers {
	/// <summary>
	/// Read indexes pads directly, so a slot must be 0 to 15.
	/// </summary>
	internal const int Count = 16;
	/// <summary>
	/// Read uses bits 0-31 for buttons, 32-35 for the hat and 36-37 for the triggers.
	/// </summary>
	internal const long BindingTag = 1L << 58; // above the button, hat and trigger bits
	private const string Lib = "SDL2.dll";
	/// <summary>
	/// Id is the SDL instance ID, used to avoid opening one device twice. Buttons and Hats are read
	/// once, when the device is opened.
	/// </summary>
	private sealed class Pad { internal IntPtr Handle, Controller; internal int Id, Buttons, Hats; }
	private static readonly Pad[] pads = new Pad[Count];
	private static readonly Stopwatch clock = Stopwatch.StartNew();
	/// <summary>
	/// Both times count milliseconds of clock and start at zero, so the first Update both polls and
	/// scans.
	/// </summary>
	private static long nextScan;
	private static long nextPoll;
	/// <summary>
	/// started is set before init, so a failed init is never retried and available stays false.
	/// </summary>
	private static bool started, available;

	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_InitSubSystem(uint flags);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_SetHint(string name, string value);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_PumpEvents();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_JoystickUpdate();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_NumJoysticks();
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_JoystickGetDeviceInstanceID(int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_JoystickOpen(int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_JoystickClose(IntPtr joy);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_JoystickGetAttached(IntPtr joy);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_JoystickNumButtons(IntPtr joy);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern byte SDL_JoystickGetButton(IntPtr joy, int button);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern byte SDL_JoystickGetHat(IntPtr joy, int hat);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_JoystickNumHats(IntPtr joy);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_JoystickName(IntPtr joy);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int SDL_JoystickEventState(int state);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr SDL_GameControllerOpen(int index);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void SDL_GameControllerClose(IntPtr controller);
	[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern short SDL_GameControllerGetAxis(IntPtr controller, int axis);

	private static void Update() { // pumps SDL at most every 8 ms, rescans devices every 500 ms
		if (!started) {
			started = true;
			SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
			available = SDL_InitSubSystem(0x200) == 0; // 0x200: SDL_INIT_JOYSTICK
			if (available) SDL_JoystickEventState(0); // state is polled, no joystick events are queued
		}
		if (!available) return;
		long now = clock.ElapsedMilliseconds;
		if (now >= nextPoll) {
			SDL_PumpEvents();
			SDL_JoystickUpdate();
			nextPoll = now + 8;
		}
		if (now < nextScan) return;
		nextScan = now + 500; // slots keep their devices
		// Detached devices are closed first, which frees their slots for newly found ones.
		for (int slot = 0; slot < Count; slot++)
			if (pads[slot] != null && SDL_JoystickGetAttached(pads[slot].Handle) == 0) {
				if (pads[slot].Controller != IntPtr.Zero) SDL_GameControllerClose(pads[slot].Controller);
				SDL_JoystickClose(pads[slot].Handle);
				pads[slot] = null;
			}
		int count = SDL_NumJoysticks();
		for (int index = 0; index < count; index++) {
			int id = SDL_JoystickGetDeviceInstanceID(index);
			// Negative IDs and devices already held in a slot are skipped.
			if (id < 0 || Array.Exists(pads, p => p != null && p.Id == id)) continue;
			int slot = Array.IndexOf(pads, null);
			// When all 16 slots are full, the remaining devices are left unopened until a slot
			// frees.
			if (slot < 0) break;
			IntPtr handle = SDL_JoystickOpen(index);
			if (handle == IntPtr.Zero) continue;
			// SDL_GameControllerOpen can return zero for a device without a controller mapping;
			// its triggers are then never read.
			pads[slot] = new Pad { Handle = handle, Controller = SDL_GameControllerOpen(index), Id = id,
				Buttons = SDL_JoystickNumButtons(handle), Hats = SDL_JoystickNumHats(handle) };
		}
	}

	internal static long Read(int slot, out uint result) {
		Update();
		Pad pad = pads[slot];
		// result 1 means the slot is empty or its device has detached since the last scan; the
		// bits are then 0.
		result = pad == null || SDL_JoystickGetAttached(pad.Handle) == 0 ? 1u : 0;
		if (result != 0) return 0;
		long bits = 0;
		// Only the first 32 buttons are read. Buttons 0 and 3 pressed with hat up (1) give 9 | 1L
		// << 32.
		for (int button = 0; button < Math.Min(32, pad.Buttons); button++)
			if (SDL_JoystickGetButton(pad.Handle, button) != 0) bits |= 1L << button;
		// The four SDL hat direction bits land in bits 32 to 35.
		if (pad.Hats > 0) bits |= (long)(SDL_JoystickGetHat(pad.Handle, 0) & 15) << 32;
		if (pad.Controller != IntPtr.Zero) { // triggers pressed past half count as buttons
			// A trigger axis runs up to 32767, and 16384 is about half of that. The left trigger
			// sets bit 36 and the right sets bit 37.
			if (SDL_GameControllerGetAxis(pad.Controller, 4) >= 16384) bits |= 0x1000000000L;
			if (SDL_GameControllerGetAxis(pad.Controller, 5) >= 16384) bits |= 0x2000000000L;
		}
		return bits;
	}

	/// <summary>
	/// For each filled slot, writes the SDL device name and button count to the console.
	/// </summary>
	internal static void List() {
		Update();
		foreach (Pad pad in pads)
			if (pad != null) Console.WriteLine(Marshal.PtrToStringAnsi(SDL_JoystickName(pad.Handle)) + " (" + pad.Buttons + " buttons)");
	}
}
