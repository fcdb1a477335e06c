/*
 * Runs one tray per settings file. Main hashes the file path into a session-local mutex and stop
 * event, loads the JSON settings, and runs a message loop around ShortcutTray until the event is
 * set or Quit is chosen. A message-only window receives the global hotkeys and a UI-thread timer
 * polls controllers through WindowsGaming, so both handlers run on one thread. A launch opens the
 * big-screen URL, and recovery runs this program again as a child with recover.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class ShortcutTray : NativeWindow, IDisposable {
	internal sealed class Settings {
		public string key { get; set; }
		public string pad { get; set; }
		public string panicKey { get; set; }
		public int? panicHoldMs { get; set; }
		public string panicPad { get; set; }
		public string executable { get; set; }
		public string appDirectory { get; set; }
	}

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
	[DllImport("user32.dll")]
	private static extern bool UnregisterHotKey(IntPtr window, int id);
	[DllImport("user32.dll")]
	private static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);
	private readonly NotifyIcon tray = new NotifyIcon();
	private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
	private readonly bool[] released = new bool[WindowsGaming.Slots];
	private readonly long[] retryAt = new long[WindowsGaming.Slots];
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private long mask, panicMask, nextLaunch;
	private readonly int panicHoldMs;
	private readonly WindowsGaming.ButtonHold panicHold = new WindowsGaming.ButtonHold();
	private RegisteredWaitHandle shutdown;

	internal ShortcutTray(Settings settings, EventWaitHandle stop) {
		// Parent -3 is HWND_MESSAGE, an invisible window that only receives messages such as the
		// hotkeys and the stop message.
		CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
		panicHoldMs = settings.panicHoldMs ?? 2000;
		// Hotkey id 1 launches and id 2 recovers; WndProc tells them apart by WParam.
		BindKey(settings.key, 1);
		BindKey(settings.panicKey, 2);
		if (!string.IsNullOrEmpty(settings.panicPad) &&
			settings.panicPad != "none")
			panicMask = WindowsGaming.ButtonMask(settings.panicPad);
		if (!string.IsNullOrEmpty(settings.pad)) mask = WindowsGaming.ButtonMask(settings.pad);
		if (mask != 0 || panicMask != 0) {
			timer.Interval = 60;
			timer.Tick += (sender, e) => PollController();
			timer.Start();
		}
		InitTray(settings, stop);
	}

	/// <summary>
	/// Every part before the last must be ctrl, alt or shift. The last part is either one character
	/// cast to Keys or a Keys member name. Modifiers start at MOD_NOREPEAT so a held shortcut does
	/// not repeat; for example, ctrl+alt+S gives modifiers 0x4003 and key 83.
	/// </summary>
	private void BindKey(string shortcut, int id) {
		if (string.IsNullOrEmpty(shortcut)) return;
		string[] parts = shortcut.Split('+');
		uint modifiers = 0x4000;
		for (int i = 0; i < parts.Length - 1; i++) {
			switch (parts[i].ToLowerInvariant()) {
			case "ctrl": modifiers |= 2; break;
			case "alt": modifiers |= 1; break;
			case "shift": modifiers |= 4; break;
			default: throw new ArgumentException("Invalid shortcut modifier.");
			}
		}
		string key = parts[parts.Length - 1].ToUpperInvariant();
		uint code = (uint)(key.Length == 1 ? (Keys)key[0] : (Keys)Enum.Parse(typeof(Keys), key, true));
		if (!RegisterHotKey(Handle, id, modifiers, code))
			throw new InvalidOperationException("Keyboard shortcut in use.");
	}

	/// <summary>
	/// The stop wait fires once on a pool thread, so it only posts 0x8001 and lets WndProc end the
	/// loop on the UI thread.
	/// </summary>
	private void InitTray(Settings settings, EventWaitHandle stop) {
		tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		tray.Text = "Steamed shortcuts";
		var menu = new ContextMenuStrip();
		var open = new EventHandler((sender, e) => Process.Start(new ProcessStartInfo(
			settings.executable,
			string.IsNullOrEmpty(settings.appDirectory) ? "" : "\"" + settings.appDirectory + "\"") { UseShellExecute = true }));
		menu.Items.Add("Open Steamed", null, open);
		menu.Items.Add("Quit shortcuts", null, (sender, e) => Application.ExitThread());
		tray.ContextMenuStrip = menu;
		tray.DoubleClick += open;
		tray.Visible = true;
		// A named event lets a running tray stop even when it was launched elsewhere.
		shutdown = ThreadPool.RegisterWaitForSingleObject(stop, (state, timeout) => PostMessage(Handle, 0x8001, IntPtr.Zero, IntPtr.Zero), null, -1, true);
	}

	protected override void WndProc(ref Message m) {
		if (m.Msg == 0x0312 && m.WParam.ToInt32() == 2) StartCommand("recover");
		else if (m.Msg == 0x0312) Launch();
		else if (m.Msg == 0x8001) Application.ExitThread();
		else base.WndProc(ref m);
	}

	/// <summary>
	/// Ignores calls within a second of the last attempt and does nothing while a steam process
	/// exists. After a successful start, the next launch has to wait eight seconds.
	/// </summary>
	private void Launch() {
		if (clock.ElapsedMilliseconds < nextLaunch) return;
		nextLaunch = clock.ElapsedMilliseconds + 1000;
		var running = Process.GetProcessesByName("steam");
		foreach (var process in running) process.Dispose();
		if (running.Length > 0) return;
		try {
			StartCommand("toast");
			Process.Start(new ProcessStartInfo("steam://open/bigpicture") { UseShellExecute = true });
			nextLaunch = clock.ElapsedMilliseconds + 8000;
		}
		// The launch may have been cancelled in Windows security; allow another try soon.
		catch (Win32Exception problem) {
			tray.ShowBalloonTip(3000, "Steam launch failed", problem.Message, ToolTipIcon.Warning);
		}
	}

	/// <summary>
	/// Panic is checked first. A primary match launches only if the previous poll saw the slot
	/// answering without it, so holding the combination launches once. Example: with pad menu and
	/// panic panic-bumpers-menu, holding both bumpers and Menu blocks the launch. Letting the
	/// bumpers go while Menu stays down launches nothing either.
	/// </summary>
	private void PollController() {
		for (uint slot = 0; slot < retryAt.Length; slot++) {
			if (clock.ElapsedMilliseconds < retryAt[slot]) continue;
			uint result;
			long current = WindowsGaming.ReadButtons(slot, out result);
			bool primary = WindowsGaming.Matches(slot, current, mask);
			bool panic = WindowsGaming.Matches(slot, current, panicMask);
			if (panicHold.Poll(slot, result == 0, panic,
				clock.ElapsedMilliseconds, panicHoldMs))
				StartCommand("recover");
			else if (result == 0 && !panic && primary && released[slot]) Launch();
			released[slot] = result == 0 && !primary;
			if (result != 0) retryAt[slot] = clock.ElapsedMilliseconds + 1000;
		}
	}

	/// <summary>
	/// The wait is unregistered first so nothing is posted to a destroyed handle. The hotkeys are
	/// removed before DestroyHandle because they belong to that window.
	/// </summary>
	public void Dispose() {
		if (shutdown != null) shutdown.Unregister(null);
		timer.Dispose();
		tray.Visible = false;
		tray.ContextMenuStrip.Dispose();
		tray.Dispose();
		UnregisterHotKey(Handle, 1);
		UnregisterHotKey(Handle, 2);
		DestroyHandle();
	}

	/// <summary>
	/// Starts this executable with one argument and releases the process handle without waiting;
	/// Main handles toast and recover in the child.
	/// </summary>
	private static void StartCommand(string action) {
		using (var child = Process.Start(new ProcessStartInfo(
			Application.ExecutablePath, action) { UseShellExecute = false })) { }
	}

	[STAThread]
	private static int Main(string[] args) {
		if (args.Length == 1 && args[0] == "toast") {
			SteamRecovery.Toast("Launching Steam..");
			return 0;
		}
		if (args.Length == 1 && args[0] == "recover")
			return SteamRecovery.Restart();
		if (args.Length != 2) return 2;
		// The tray is identified by the settings file, not by its exe or window.
		string file = Path.GetFullPath(args[1]);
		string name;
		// Hashing the upper-cased full path lets path spellings that differ only in case share one
		// tray.
		using (var hash = SHA256.Create())
			name = "Local\\SteamedTray-" + BitConverter.ToString(
				hash.ComputeHash(Encoding.UTF8.GetBytes(file.ToUpperInvariant())));
		try {
			if (args[0] == "stop") {
				EventWaitHandle stop;
				// No stop event means no tray is running for this file, which counts as success.
				if (!EventWaitHandle.TryOpenExisting(name + "-stop", out stop)) return 0;
				using (stop) stop.Set();
				// Releasing the mutex is the exit barrier for the caller's restart.
				using (var running = new Mutex(false, name)) {
					if (!running.WaitOne(5000)) return 1;
					running.ReleaseMutex();
				}
				return 0;
			}
			if (args[0] != "run") return 2;
			using (var running = new Mutex(false, name)) {
				// Another instance already owns this file's mutex. A mutex abandoned by a killed
				// tray is still acquired, so this tray starts.
				try { if (!running.WaitOne(0)) return 0; } catch (AbandonedMutexException) {}
				try {
					var settings = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(file));
					// Settings that bind nothing exit without showing a tray.
					if (string.IsNullOrEmpty(settings.key) &&
						string.IsNullOrEmpty(settings.pad) &&
						string.IsNullOrEmpty(settings.panicKey) &&
						(string.IsNullOrEmpty(settings.panicPad) ||
						settings.panicPad == "none"))
						return 0;
					// Application.Run has no form and returns only after ExitThread, so the mutex
					// stays held for the whole run.
					using (var stop = new EventWaitHandle(false,
						EventResetMode.ManualReset, name + "-stop"))
					using (var handler = new ShortcutTray(settings, stop))
						Application.Run();
				} finally { running.ReleaseMutex(); }
			}
			return 0;
		} catch (AbandonedMutexException) {
			return 0;
		} catch (Exception problem) {
			try { File.WriteAllText(file + ".error", problem.Message); }
			catch (IOException) { }
			return 1;
		}
	}
}
