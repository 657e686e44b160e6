using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Drawing;
using ClosedXML.Excel;
using QRCoder;
using Microsoft.Win32;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using IOPath = System.IO.Path;
using UI = System.Windows.Forms;
using UIPoint = System.Drawing.Point;
using UISize = System.Drawing.Size;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
	// ----- the session: the assistant, if there is one -----

	private void StartSession(string kind) {
		// The folder is created before the session starts, so a session may assume it exists.
		System.IO.Directory.CreateDirectory(AIFolder);
		var session = AIs.Of(kind).Create(new AIStart(
			AIFolder, ServerName, _mcp.Endpoint, _mcp.Token, _mcpConfig, _mcp.Names.ToList(),
			PromptWithInstructions()));
		if (session is ILogin login) login.NeedsLogin += () => PushAI("login", "", session);
		session.Started += facts => { try { if (!IsDisposed) BeginInvoke(() => Push(new JsonObject {
			["event"] = "ai", ["kind"] = "start", ["env"] = facts.ToJsonValue() })); } catch (Exception) { } };
		session.TextDelta += text => PushAI("text", text, session);
		session.ToolUse += name => PushAI("tool", name, session);
		session.TurnFinished += why => PushAI("finished", why, session);
		session.Compacted += () => PushAI("compacted", "", session);
		session.Exited += why => PushAI("exited", why, session);
		session.Start();
		// The old session is disposed only after the new one is wired and started, so any of its
		// events still queued are dropped by the identity check in PushAI.
		_session?.Dispose();
		_session = session;
		_aiKind = kind;
		PushAI("ready", "");
	}

	// An assistant event for the page, from any thread, and never once the window is gone.
	private void PushAI(string kind, string text, IAI? from = null) {
		try {
			if (IsDisposed) return;
			BeginInvoke(() => {
				// A dead session, or one a switch has already replaced, must not say a word.
				if (from is not null && !ReferenceEquals(from, _session)) return;
				Push(new JsonObject { ["event"] = "ai", ["kind"] = kind, ["text"] = text });
			});
		} catch { } // the window is closing
	}

	private Task<JsonObject> AskUi(string op, JsonObject? args = null) {
		string id = "u" + Interlocked.Increment(ref _uiSeq);
		// Continuations run asynchronously, so completing the answer from the page's message
		// handler does not run the waiting caller inline.
		var waiting = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
		lock (_uiPending) _uiPending[id] = waiting;
		var message = new JsonObject { ["ui"] = "call", ["id"] = id, ["op"] = op, ["args"] = args?.DeepClone() ?? new JsonObject() };
		try { BeginInvoke(() => Push(message)); }
		catch (Exception) { lock (_uiPending) _uiPending.Remove(id); throw; } // the window is gone
		return AwaitUi(id, waiting);
	}

	private async Task<JsonObject> AwaitUi(string id, TaskCompletionSource<JsonObject> waiting)
	{
		// The entry is removed whether answered or timed out after 20 s, so a late answer finds
		// nothing to complete.
		Task done = await Task.WhenAny(waiting.Task, Task.Delay(TimeSpan.FromSeconds(20)));
		lock (_uiPending) _uiPending.Remove(id);
		if (done != waiting.Task) throw new TimeoutException("The window did not answer.");
		return await waiting.Task;
	}

	// ----- the disks we are shown: watching them for changes -----

	private static char? LetterOf(string path)
		=> path.Length > 1 && path[1] == ':' ? char.ToUpperInvariant(path[0]) : null;

	// A drive came or went, by notice and not by asking: tell the page now, at once,
	// to look again at the drives and at whatever it shows on that letter.
	private void DiskCameOrWent(long what, nint about)
	{
		if (what is not (DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE) || about == IntPtr.Zero) return;
		if (Marshal.ReadInt32(about, 4) != DBT_DEVTYP_VOLUME) return;
		int units = Marshal.ReadInt32(about, 12);
		// The drive list is always refreshed, since a drive appearing or vanishing changes it even
		// when nothing shown is on it.
		var changed = new JsonArray { DrivesPath };
		foreach (string shown in _shown) {
			char? letter = LetterOf(shown);
			// The mask has one bit per letter, with A as bit 0. For example, units 0x4 marks C:,
			// so a shown "C:\work" is added.
			if (letter is char c && (units >> (c - 'A') & 1) != 0) changed.Add(shown);
		}
		Push(new JsonObject { ["event"] = "changed", ["paths"] = changed });
	}

	// Asks to hear when the volume behind a letter is about to be taken away.
	private void SignUp(char letter)
	{
		var disk = CreateFile($@"{letter}:\", 0x80u, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
		var filter = new DevBroadcastHandle {
			Size = Marshal.SizeOf<DevBroadcastHandle>(), DeviceType = DBT_DEVTYP_HANDLE, Handle = disk.DangerousGetHandle() };
		// Registration is attempted only with a valid handle. On failure the handle is closed and
		// the letter stays unwatched.
		nint note = disk.IsInvalid ? IntPtr.Zero : RegisterDeviceNotification(Handle, ref filter, 0);
		if (note == IntPtr.Zero) { disk.Dispose(); return; }
		_disks[letter] = (disk, note);
	}

	private void SignOff(char letter)
	{
		// A letter with no notice is ignored, so signing off twice does nothing.
		if (!_disks.Remove(letter, out var held)) return;
		UnregisterDeviceNotification(held.Note);
		held.Disk.Dispose();
	}

	// A volume we hold is about to go: let go of it so the removal can proceed. Once it
	// is gone, or the removal was refused, take the notice back, and watch again if it stays.
	private void DiskAsked(long what, nint about)
	{
		if (about == IntPtr.Zero || Marshal.ReadInt32(about, 4) != DBT_DEVTYP_HANDLE) return;
		nint note = Marshal.PtrToStructure<DevBroadcastHandle>(about).Notify;
		// No matching notice yields the default char 0, which no drive letter can be.
		char letter = _disks.FirstOrDefault(d => d.Value.Note == note).Key;
		if (letter == 0) return;
		switch (what) {
			// Rewatch runs first so no watcher still holds the leaving letter, and only then is
			// the volume handle closed. The notice itself is kept, so the later failed or complete
			// message still matches it.
			case DBT_DEVICEQUERYREMOVE: _leaving.Add(letter); Rewatch(); _disks[letter].Disk.Dispose(); break;
			// Either outcome ends this notice. A refused removal leaves the drive in place, so
			// Rewatch, with the letter no longer leaving, watches it and signs it up again.
			case DBT_DEVICEQUERYREMOVEFAILED or DBT_DEVICEREMOVECOMPLETE: _leaving.Remove(letter); SignOff(letter); if (what == DBT_DEVICEQUERYREMOVEFAILED) Rewatch(); break;
		}
	}

	// The page's names for what it shows. From now on a change anywhere on this machine
	// is announced when one of these paths can be touched by it.
	private JsonNode Watch(JsonArray? paths)
	{
		// Null, empty or blank paths from the page are dropped.
		_shown = (paths ?? new()).Select(p => (string)p!).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
		return Rewatch();
	}

	private JsonNode Rewatch()
	{
		// The network entry is not a folder, and a letter being removed must hold no watcher, or
		// its handle would block the removal.
		var wanted = _shown.Where(p => p != NetworkPath && !(LetterOf(p) is char c && _leaving.Contains(c)))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (string path in _watchers.Keys.Where(p => !wanted.Contains(p)).ToList()) {
			_watchers[path].Dispose(); _watchers.Remove(path);
			if (_above.Remove(path, out var above)) above.Dispose();
		}
		// A path that cannot be watched, because it is gone or access is denied, is silently left
		// unwatched.
		foreach (string path in wanted.Where(p => !_watchers.ContainsKey(p))) try {
			// Any change reports the watched folder, not the file. Writes to the window's own
			// state files are ignored so saving state does not announce a change.
			void changed(object sender, FileSystemEventArgs e) { if (!OwnState(e.FullPath)) lock (_dirty) _dirty.Add(path); }
			void moved(object sender, RenamedEventArgs e) { lock (_dirty) _dirty.Add(path); }
			// A write to a file changes that file's size and time, never its name, so
			// naming changes alone would hide the one change a viewer is watching for.
			var watcher = new System.IO.FileSystemWatcher(path) {
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
					| NotifyFilters.Size | NotifyFilters.LastWrite,
				EnableRaisingEvents = true };
			watcher.Created += changed; watcher.Deleted += changed; watcher.Changed += changed; watcher.Renamed += changed;
			_watchers[path] = watcher;
			// The trailing backslash is trimmed so GetFileName yields the folder's own name. A
			// root such as "C:\" trims to "C:", has no parent, and gets no watcher above.
			string trimmed = path.TrimEnd('\\');
			string? parent = System.IO.Path.GetDirectoryName(trimmed);
			if (parent != null && Directory.Exists(parent)) {
				var above = new System.IO.FileSystemWatcher(parent, System.IO.Path.GetFileName(trimmed)) {
					NotifyFilter = NotifyFilters.DirectoryName, EnableRaisingEvents = true };
				// A folder's own watcher cannot see the folder itself deleted or renamed. This
				// one, on the parent filtered to that name, can.
				above.Deleted += changed; above.Renamed += moved;
				_above[path] = above;
			}
		} catch { }
		// A removal notice for each drive a watch sits on, and only for those.
		HashSet<char> disks = _watchers.Keys.Select(LetterOf).OfType<char>().ToHashSet();
		// A leaving letter keeps its notice until the removal's outcome comes (DiskAsked).
		foreach (char take in _disks.Keys.Where(letter => !disks.Contains(letter) && !_leaving.Contains(letter)).ToList()) SignOff(take);
		foreach (char put in disks.Where(letter => !_disks.ContainsKey(letter))) SignUp(put);
		// The flush timer runs only while something is watched.
		if (_watchers.Count > 0) StartFlush(); else _flush?.Stop();
		return new JsonObject { ["watching"] = _watchers.Count };
	}

	private static bool OwnState(string path)
		=> string.Equals(Path.GetDirectoryName(path), StateDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
			&& Path.GetFileName(path).ToLowerInvariant() is "ui.json" or "window.json" or "online.json" or "online.json.tmp";

	private void StartFlush()
	{
		if (_flush is not null) { _flush.Start(); return; }
		_flush = new System.Windows.Forms.Timer { Interval = 300 };
		_flush.Tick += (_, _) => {
			string[] batch;
			// The batch is copied and cleared under the lock and pushed outside it. Changes within
			// each 300 ms tick are merged into one event, one entry per path.
			lock (_dirty) { if (_dirty.Count == 0) return; batch = _dirty.ToArray(); _dirty.Clear(); }
			var paths = new JsonArray();
			foreach (string p in batch) paths.Add(p);
			Push(new JsonObject { ["event"] = "changed", ["paths"] = paths });
		};
		_flush.Start();
	}

	// ------------------
	// SERVER -> PAGE
	// ------------------

	private void Push(JsonObject message)
	{
		try {
			if (IsDisposed || _web.IsDisposed || _web.CoreWebView2 is null) return;
			_web.CoreWebView2.PostWebMessageAsJson(message.ToJsonString());
		} catch { } // the window is closing, or the page is gone
	}

	// ------------------
	// RESOLVING: a typed path, relative to the folder shown, into what it names.
	// ------------------

	private static JsonObject Resolve(string basePath, string input)
	{
		string text = input.Trim().Trim('"');
		if (text.Length == 0) return new JsonObject { ["kind"] = "bad", ["path"] = "" };
		// A bare "D:" names the current folder on that drive. Adding the backslash makes it the
		// drive's root.
		if (text.Length == 2 && char.IsLetter(text[0]) && text[1] == ':') text += '\\';

		if (MachineOnly(text) is string machine)
			return new() { ["kind"] = "dir", ["path"] = @"\\" + machine };

		string full;
		try {
			// Relative input is taken from the folder shown. Malformed input is reported as "bad",
			// not thrown.
			full = IOPath.IsPathRooted(text)
				? Path.GetFullPath(text)
				: Path.GetFullPath(Path.Combine(basePath, text));
		} catch { return new() { ["kind"] = "bad", ["path"] = text }; }

		if (Directory.Exists(full)) return new() { ["kind"] = "dir", ["path"] = full };
		if (System.IO.File.Exists(full)) return new() { ["kind"] = "file", ["path"] = full };

		return new() { ["kind"] = "missing", ["path"] = full };
	}

	private JsonNode Reach(string path)
	{
		var reached = Task.Run(() => {
			try { return MachineOnly(path) is string machine ? ListShares(machine) is not null : Directory.Exists(path); }
			catch { return false; }
		});
		// Waits at most 1.5 s. A slower network lookup counts as unreachable and is left to finish
		// on its own.
		return new JsonObject { ["answered"] = reached.Wait(1500) && reached.Result };
	}

	internal static string Require(JsonObject args, string name) => (string?)args[name] ?? throw new ArgumentException("Missing argument " + name);

	/// <summary>
	/// Trailing separators are trimmed so "C:\a\" gives "C:\". A root, kept whole, has no parent
	/// and returns itself.
	/// </summary>
	private static string ParentOf(string path) => Directory.GetParent(Path.GetPathRoot(path) == path ? path : path.TrimEnd('\\', '/'))?.FullName ?? path;

	// The Downloads folder the shell itself shows — which can differ from %USERPROFILE%\Downloads.
	private static string? DownloadsFolder() {
		// The string from the shell is freed with the COM allocator once copied. An empty result
		// falls back to the profile path.
		try { if (SHGetKnownFolderPath(FolderIdDownloads, 0, IntPtr.Zero, out nint p) == 0 && p != IntPtr.Zero) {
			string? s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); if ((s?.Length ?? 0) > 0) return s; } }
		catch { }
		return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
	}

	// The drives this machine has, with how full each one is, and the network as one more entry.
	private static JsonObject ListDrives()
	{
		var drives = new JsonArray();
		foreach (var info in DriveInfo.GetDrives()) {
			// IsReady can throw on a failing device, which is treated as not ready.
			bool ready = false; try { ready = info.IsReady; } catch { }
			string name = info.Name.TrimEnd('\\');
			// A label that cannot be read leaves the bare letter as the name.
			try { if (ready && info.VolumeLabel.Length > 0) name += "  " + info.VolumeLabel; } catch { }
			var entry = new JsonObject {
				["name"] = name, ["kind"] = "dir",
				["size"] = ready ? "<DRIVE>" : "<EMPTY>", ["date"] = "", ["bytes"] = -1, ["ms"] = 0,
				["path"] = info.RootDirectory.FullName };
			if (ready) {
				try {
					entry["total"] = info.TotalSize;
					entry["free"] = info.AvailableFreeSpace;
					entry["bytes"] = info.TotalSize;
				} catch { }
			}
			drives.Add(entry);
		}
		drives.Add(new JsonObject {
			["name"] = "Network", ["kind"] = "dir", ["size"] = "<NETWORK>", ["date"] = "",
			["bytes"] = -1, ["ms"] = 0, ["path"] = NetworkPath, ["location"] = true });
		return new JsonObject { ["path"] = DrivesPath, ["label"] = "This PC", ["entries"] = drives };
	}

	// What Windows hides by default: hidden or system items.
	private static bool Concealed(FileSystemInfo item)
		=> (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;

	// The user's own folders, in a fixed order, those that exist.
	private static IEnumerable<string> HomeFolders() => new[] {
		Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
		Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
		DownloadsFolder() ?? "",
		Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
		Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
		Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
	}.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p));

	private static bool Guarded(string path) => GuardedFolders.Contains(path.TrimEnd('\\'));

	// A UNC that is exactly a machine and no share: what the network page offers.
	private static string? MachineOnly(string path)
	{
		if (!path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
		string machine = path[2..].TrimEnd('\\');
		// "\\pc\" gives "pc", while "\\pc\share" and a bare "\\" give null.
		return machine.Length > 0 && !machine.Contains('\\') ? machine : null;
	}

	// The mapped drives and the machines a scan has found; a stale scan is
	// started again in the background.
	private JsonObject ListNetwork()
	{
		static JsonObject Row(string name, string path, string note) => new() {
			["name"] = name, ["kind"] = "dir", ["size"] = note, ["date"] = "", ["bytes"] = -1, ["ms"] = 0, ["path"] = path };

		var rows = new JsonArray();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (letter, unc) in MappedShares())
			if (seen.Add(unc)) rows.Add(Row(unc, unc, $"<MAPPED {letter}>"));
		foreach (var n in _netFound!)
			if (n is JsonObject o && (string?)o["path"] is string path && path.Length > 0 && seen.Add(path))
				rows.Add(Row(path, path, $"<{MachineKind.ToUpperInvariant()}>"));
		ScanIfStale();
		return new JsonObject { ["path"] = NetworkPath, ["label"] = "Network", ["entries"] = rows,
			["denied"] = false, ["searching"] = _netScanning };
	}

	// A look is as fresh as we are allowed to make it: stale lists get one in the
	// background, and the page is nudged when it lands, so a machine switched on
	// between looks surfaces without anyone asking twice.
	private void ScanIfStale()
	{
		// A list older than 30 s is rescanned. The scanning flag keeps a second scan from starting
		// while one runs.
		if ((DateTime.UtcNow - _netScanned).TotalSeconds > 30 && !_netScanning) StartNetworkScan();
	}

	private void StartNetworkScan()
	{
		_netScanning = true;
		// The scan can block on the network, so it runs on its own background thread and never
		// holds the window.
		var worker = new Thread(() => {
			var found = new JsonArray();
			try { foreach (string unc in ScanNetwork()) found.Add(new JsonObject { ["path"] = unc }); } catch { }
			// Results are applied on the window's thread, and the page is told to reload the
			// network entry.
			try { BeginInvoke(() => {
				_netFound = found; _netScanned = DateTime.UtcNow; _netScanning = false;
				Push(new JsonObject { ["event"] = "changed", ["paths"] = new JsonArray(NetworkPath) });
			}); } catch { } // the window has closed meanwhile
		}) { IsBackground = true };
		worker.SetApartmentState(ApartmentState.STA);
		worker.Start();
	}

	// Walk the network's connectable tree a few levels down, keeping each machine once
	// and following containers, then add what the shell's own network listing shows.
	private static List<string> ScanNetwork()
	{
		var machines = new List<string>();
		void Walk(NETRESOURCE? at, int depth) {
			// Depths 0 to 2 are walked, three levels at most, and the walk stops once the machine
			// count passes FIND_MOST.
			if (depth > 2 || machines.Count > FIND_MOST) return;
			nint h;
			int rc = at is { } parent ? OpenNetworkEnum(parent, out h)
				: WNetOpenEnum(RESOURCE_GLOBALNET, RESOURCETYPE_DISK, 0, IntPtr.Zero, out h); // the whole network, connectable resources
			if (rc != 0) return;                            // refused, or nothing down there at all
			try {
				nint buf = Marshal.AllocHGlobal(BufferBytes);
				try {
					while (true) {
						int count = -1, size = BufferBytes;
						// A nonzero result ends this enumeration, including when no more items
						// remain.
						if (WNetEnumResource(h, ref count, buf, ref size) != 0) break;
						// An empty batch ends this level.
						if (count <= 0) return;
						int each = Marshal.SizeOf<NETRESOURCE>();
						for (int i = 0; i < count; i++) {
							var item = Marshal.PtrToStructure<NETRESOURCE>(buf + i * each);
							string? remote = item.lpRemoteName;
							if (!string.IsNullOrEmpty(remote) && remote.StartsWith(@"\\", StringComparison.Ordinal)
								&& !remote[2..].Contains('\\')) {
								// A machine, kept once however many providers report it.
								if (!machines.Contains(remote, StringComparer.OrdinalIgnoreCase)) machines.Add(remote);
							}
							else if (item.dwUsage == RESOURCEUSAGE_CONTAINER)                 // a container: look inside
								Walk(item, depth + 1);
						}
					}
					return;
				} finally { Marshal.FreeHGlobal(buf); }
			} finally { WNetCloseEnum(h); }
		}
		Walk(null, 0);
		WalkShell(machines);                                   // the explorer's own network listing
		return machines;
	}
}
