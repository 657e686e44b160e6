/*
 * Builds the JSON answers a file browser shows: folder listings and About details for the drives
 * view, the network view, a single machine, a file or a folder. ListFolder and About dispatch on
 * the path. DrivesPath and NetworkPath come first, then a bare machine name found by MachineOnly,
 * which goes to ListShares or AboutMachine, and anything else goes to the filesystem. Shares come
 * from a WNet enumeration over unmanaged buffers, and mapped drives come from DriveInfo plus
 * WNetGetConnection. AboutNetwork reads the shared scan fields _netFound, _netScanning and
 * _netScanned after ScanIfStale. A missing place throws DirectoryNotFoundException, while an
 * access or IO error during a listing sets a denied flag instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    // The machines the shell's Network folder shows, each once, as \\name.
    private static void WalkShell(List<string> into)
    {
        // Declared outside the try so the finally can release the COM object on every exit, the
        // early returns included.
        object? shell = null;
        try
        {
            // Returns null when the ProgID is not registered, and the method then leaves the list
            // as it was.
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return;
            shell = Activator.CreateInstance(shellType);
            if (shell == null) return;
            dynamic app = shell;
            // Late-bound through dynamic, so a failing COM call is caught by the outer catch, and
            // machines added before the failure stay in the list.
            dynamic location = app.NameSpace("shell:NetworkPlacesFolder");
            if (location == null) return;
            foreach (dynamic item in location.Items())
            {
                // Each item has its own try, so one item whose properties fail to read does not
                // end the walk.
                try
                {
                    if ((bool)item.IsFolder)
                    {
                        string where = (string)(item.Path ?? "");
                        // Keeps only the form \\name: "\\box" is added, but "\\box\share" is
                        // rejected because a backslash follows the leading pair. The duplicate
                        // check ignores case and also covers entries the caller put in beforehand,
                        // so "\\BOX" after "\\box" is skipped.
                        if (where.StartsWith(@"\\", StringComparison.Ordinal)
                            && !where[2..].Contains('\\')
                            && !into.Contains(where, StringComparer.OrdinalIgnoreCase))
                            into.Add(where);
                    }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        finally { if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Lists a machine's disk shares by opening an enumeration on the container \\machine. The
    /// result has the same shape as ListFolder, and every entry is a dir sized &lt;SHARE&gt;. If
    /// the enumeration cannot be opened it throws DirectoryNotFoundException, which AboutMachine
    /// catches.
    /// </summary>
    private JsonObject ListShares(string machine)
    {
        string root = @"\\" + machine;
        var entries = new JsonArray();
        // RESOURCEUSAGE_CONTAINER with lpRemoteName set asks WNetOpenEnum for the children of that
        // container rather than for top-level networks.
        var container = new NETRESOURCE
        {
            dwScope = RESOURCE_GLOBALNET, dwType = RESOURCETYPE_DISK, dwDisplayType = 0, dwUsage = RESOURCEUSAGE_CONTAINER,
            lpRemoteName = root,
        };
        // WNetOpenEnum takes a pointer, so the struct is marshalled into unmanaged memory, which
        // the outer finally frees.
        IntPtr netBuf = Marshal.AllocHGlobal(Marshal.SizeOf(container));
        IntPtr enumHandle = IntPtr.Zero;
        try
        {
            // False because the buffer is fresh and holds no earlier structure to free.
            Marshal.StructureToPtr(container, netBuf, false);
            int err = WNetOpenEnum(RESOURCE_GLOBALNET, RESOURCETYPE_DISK, 0, netBuf, out enumHandle);
            if (err != 0)
                throw new DirectoryNotFoundException(
                    $"No answer from {root}");
            IntPtr buf = Marshal.AllocHGlobal(BufferBytes);
            try
            {
                while (true)
                {
                    // A count of -1 asks for as many records as fit, and size passes the buffer's
                    // capacity in.
                    int count = -1, size = BufferBytes;
                    // Any nonzero return ends the loop, so the shares gathered so far are still
                    // returned.
                    err = WNetEnumResource(enumHandle, ref count, buf, ref size);
                    // NO_MORE_ITEMS is how an enumeration always ends.
                    if (err != 0 || count <= 0) break;
                    // The buffer holds a packed array of NETRESOURCE records, followed by the
                    // strings they point to. Each batch is read out in full before the next call
                    // overwrites it.
                    int step = Marshal.SizeOf<NETRESOURCE>();
                    for (int i = 0; i < count; i++)
                    {
                        var nr = Marshal.PtrToStructure<NETRESOURCE>(
                            buf + i * step);
                        string? name = nr.lpRemoteName;
                        if (!string.IsNullOrEmpty(name))
                            entries.Add(new JsonObject
                            {
                                ["name"] = name[(name.LastIndexOf('\\') + 1)..],
                                ["kind"] = "dir", ["size"] = "<SHARE>",
                                ["date"] = "", ["bytes"] = -1, ["ms"] = 0,
                                ["path"] = name,
                            });
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally
        {
            // Only closed when the open succeeded and set a handle.
            if (enumHandle != IntPtr.Zero) WNetCloseEnum(enumHandle);
            Marshal.FreeHGlobal(netBuf);
        }
        // Denied is always false here, because a failure to enumerate throws instead.
        return new JsonObject
        {
            ["path"] = root, ["label"] = root, ["entries"] = entries,
            ["denied"] = false,
        };
    }

    // Every mapping by drive letter, with the share each one points at.
    private static List<(string Drive, string Unc)> MappedShares()
    {
        var shares = new List<(string, string)>();
        // Drives that are not network drives are skipped, and so are network drives whose UNC
        // cannot be read, since a failing UncOf is swallowed.
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Network) continue;
            string? unc = null;
            try { unc = UncOf(drive.Name); } catch (Exception) { }
            // "Z:\" is stored as "Z:".
            if (unc != null) shares.Add((drive.Name.TrimEnd('\\'), unc));
        }
        return shares;
    }

    /// <summary>
    /// WNetGetConnection wants "Z:" without the trailing backslash. Any nonzero result, such as a
    /// path longer than the 512-character buffer or a drive with no connection, gives null.
    /// </summary>
    private static string? UncOf(string drive)
    {
        string local = drive.TrimEnd('\\');
        int length = 512;
        var sb = new StringBuilder(length);
        if (WNetGetConnection(local, sb, ref length) != 0) return null;
        return sb.ToString();
    }

    // A folder's listing: its folders first (marked dir, size <DIR>),
    // then its files.
    private JsonObject ListFolder(string path, bool showHidden)
    {
        // Special paths are checked before the filesystem, because they are not real directories.
        if (path == DrivesPath) return ListDrives();
        if (path == NetworkPath) return ListNetwork();
        string? machine = MachineOnly(path);
        if (machine != null) return ListShares(machine);
        var here = new DirectoryInfo(path);
        if (!here.Exists)
            throw new DirectoryNotFoundException($"No such place: {path}");
        // Denied is set when either read fails, and the listing still returns what succeeded. For
        // example, readable folders with failing files give the folders only, with denied true.
        bool denied = false;
        DirectoryInfo[] folders = Array.Empty<DirectoryInfo>();
        FileInfo[] files = Array.Empty<FileInfo>();
        try { folders = here.GetDirectories(); }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (IOException) { denied = true; }
        try { files = here.GetFiles(); }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (IOException) { denied = true; }
        var entries = new JsonArray();
        foreach (var d in folders)
        {
            if (!showHidden && Concealed(d)) continue;
            var entry = new JsonObject
            {
                ["name"] = d.Name, ["kind"] = "dir",
                ["size"] = "<DIR>",
                ["date"] = d.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                ["bytes"] = -1,
                ["ms"] = new DateTimeOffset(d.LastWriteTime).ToUnixTimeMilliseconds(),
                ["path"] = d.FullName,
            };
            // The guarded key is present only when true.
            if (Guarded(d.FullName)) entry["guarded"] = true;
            entries.Add(entry);
        }
        foreach (var f in files)
        {
            if (!showHidden && Concealed(f)) continue;
            entries.Add(new JsonObject
            {
                ["name"] = f.Name, ["kind"] = "file",
                ["size"] = "",
                ["date"] = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                ["bytes"] = f.Length,
                ["ms"] = new DateTimeOffset(f.LastWriteTime).ToUnixTimeMilliseconds(),
                ["path"] = f.FullName,
            });
        }
        // The path is the normalised full path, not the input as given.
        return new JsonObject
        {
            ["path"] = here.FullName,
            ["entries"] = entries, ["denied"] = denied,
        };
    }

    // The About response, by what the path is: the This PC menu, the
    // Network menu, a machine, a file, or a folder.
    private JsonObject About(string path)
    {
        // NetworkPath is matched before MachineOnly. DrivesPath is kept out of File.Exists, so it
        // always reaches AboutFolder, which handles it.
        if (path == NetworkPath) return AboutNetwork();
        string? machine = MachineOnly(path);
        if (machine != null) return AboutMachine(machine);
        if (path != DrivesPath && File.Exists(path)) return AboutFile(new FileInfo(path));
        return AboutFolder(path);
    }

    // `Network`, the whole network: the machines the last scan found and
    // the shares mapped to drive letters here.
    private JsonObject AboutNetwork()
    {
        // The scan fields may describe a scan still running, and searching reports that.
        ScanIfStale();
        var machines = new JsonArray();
        foreach (var f in _netFound.OfType<JsonObject>())
        {
            // OfType skips anything that is not an object, and the pattern skips entries whose
            // path is missing or empty.
            if ((string?)f["path"] is string unc && unc.Length > 0)
                machines.Add(unc);
        }
        var mapped = new JsonArray();
        foreach (var (drive, unc) in MappedShares())
        {
            mapped.Add(new JsonObject { ["drive"] = drive, ["unc"] = unc });
        }
        return new JsonObject
        {
            ["kind"] = "network", ["path"] = NetworkPath, ["name"] = "Network",
            ["machines"] = machines,
            ["mapped"] = mapped,
            ["searching"] = _netScanning,
            ["asked"] = _netScanned == DateTime.MinValue
                ? "" : _netScanned.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
            ["here"] = Environment.MachineName,
            ["domain"] = Environment.UserDomainName,
        };
    }

    // A machine has no folder and no filesystem behind it: its About is
    // the shares it answered with, the drives mapped to it, and its
    // addresses if its name resolves within a second and a half.
    private JsonObject AboutMachine(string machine)
    {
        var shares = new JsonArray();
        // Any exception from ListShares clears answered, including its DirectoryNotFoundException,
        // and shares then stays empty.
        bool answered = true;
        try
        {
            foreach (var entry in ListShares(machine)["entries"]!.AsArray()!)
            {
                if (entry is JsonObject o)
                    shares.Add((string?)o["name"] ?? "");
            }
        }
        catch (Exception) { answered = false; }
        var mapped = new JsonArray();
        // The trailing backslash stops "\\box\" from matching "\\boxer\share".
        string unc = $@"\\{machine}\";
        foreach (var (drive, where) in MappedShares())
        {
            if (where.StartsWith(unc, StringComparison.OrdinalIgnoreCase))
                mapped.Add(new JsonObject { ["drive"] = drive, ["unc"] = where });
        }
        var addresses = new JsonArray();
        try
        {
            // The lookup runs on the thread pool, and the wait is capped at 1.5 seconds. On
            // timeout, addresses stays empty and the late result is ignored. A lookup failure
            // surfaces from Wait and is caught.
            var lookup = Task.Run(() => Dns.GetHostAddresses(machine));
            if (lookup.Wait(TimeSpan.FromMilliseconds(1500)))
            {
                foreach (var address in lookup.Result) addresses.Add(address.ToString());
            }
        }
        catch (Exception) { }
        return new JsonObject
        {
            ["kind"] = MachineKind, ["path"] = $@"\\{machine}",
            ["name"] = machine, ["shares"] = shares, ["answered"] = answered,
            ["mapped"] = mapped, ["addresses"] = addresses,
        };
    }


    /// <summary>
    /// Marks are added in a fixed order from the attribute flags. Dates here use dd.MM.yyyy, while
    /// ListFolder uses yyyy-MM-dd. Parent falls back to DrivesPath when there is no directory name.
    /// </summary>
    private static JsonObject AboutFile(FileInfo f)
    {
        var marks = new JsonArray();
        var a = f.Attributes;
        if ((a & FileAttributes.ReparsePoint) != 0) marks.Add("link (symlink)");
        if ((a & FileAttributes.Hidden) != 0) marks.Add("hidden");
        if ((a & FileAttributes.System) != 0) marks.Add("system");
        if ((a & FileAttributes.ReadOnly) != 0) marks.Add("read-only");
        return new JsonObject
        {
            ["kind"] = "info", ["path"] = f.FullName, ["name"] = f.Name,
            ["parent"] = f.DirectoryName ?? DrivesPath,
            // The extension in capitals, without its point.
            ["ext"] = f.Extension.TrimStart('.').ToUpperInvariant(),
            ["bytes"] = f.Length,
            ["date"] = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
            ["made"] = f.CreationTime.ToString("dd.MM.yyyy HH:mm"),
            ["seen"] = f.LastAccessTime.ToString("dd.MM.yyyy HH:mm"),
            ["marks"] = marks,
        };
    }


    // What a folder says about itself: what it holds, its marks, and, for
    // a drive's root, how full the drive is. This PC answers with its drives.
    private static JsonObject AboutFolder(string path)
    {
        if (path == DrivesPath)
        {
            // How many drives are ready and how full they are between
            // them; a drive that is not ready is listed but not counted.
            int ready = 0; long free = 0, capacity = 0;
            var list = new JsonArray();
            foreach (var d in DriveInfo.GetDrives())
            {
                string name = d.Name.TrimEnd('\\');
                if (!d.IsReady)
                {
                    list.Add(new JsonObject { ["name"] = name, ["ready"] = false });
                    continue;
                }
                ready++;
                // Only ready drives add to the totals. For example, C: at 100 GB with 40 free, D:
                // at 500 GB with 200 free and an unready E: give drives 2, total 600 GB and free
                // 240 GB, with three items in the list.
                free += d.AvailableFreeSpace; capacity += d.TotalSize;
                // The label follows two spaces, as in "C:  System". A label that cannot be read is
                // left off.
                try { if (d.VolumeLabel.Length > 0) name += "  " + d.VolumeLabel; }
                catch (Exception) { }
                list.Add(new JsonObject
                {
                    ["name"] = name, ["ready"] = true,
                    ["free"] = d.AvailableFreeSpace, ["total"] = d.TotalSize,
                });
            }
            return new JsonObject
            {
                ["kind"] = "drives", ["path"] = DrivesPath, ["name"] = "This PC",
                ["drives"] = ready, ["free"] = free, ["total"] = capacity,
                // The drives themselves, each with its own usage.
                ["list"] = list,
            };
        }
        var here = new DirectoryInfo(path);
        if (!here.Exists)
            throw new DirectoryNotFoundException($"No such place: {path}");
        // The same tolerant reading as ListFolder: a failure sets denied and keeps whatever was
        // read.
        bool denied = false;
        DirectoryInfo[] folders = Array.Empty<DirectoryInfo>();
        FileInfo[] files = Array.Empty<FileInfo>();
        try { folders = here.GetDirectories(); }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (IOException) { denied = true; }
        try { files = here.GetFiles(); }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (IOException) { denied = true; }
        // Only files count toward bytes and newest, not the contents of subfolders. With no files,
        // newest stays 0 and newestDate is empty. The strict comparison keeps the first of several
        // files with equal times.
        long total = 0, newest = 0;
        string newestName = "";
        foreach (var f in files)
        {
            total += f.Length;
            long ms = new DateTimeOffset(f.LastWriteTime).ToUnixTimeMilliseconds();
            if (ms > newest) { newest = ms; newestName = f.Name; }
        }
        var marks = new JsonArray();
        var attrs = here.Attributes;
        if ((attrs & FileAttributes.ReparsePoint) != 0) marks.Add("link (junction / symlink)");
        if ((attrs & FileAttributes.Hidden) != 0) marks.Add("hidden");
        if ((attrs & FileAttributes.System) != 0) marks.Add("system");
        if ((attrs & FileAttributes.ReadOnly) != 0) marks.Add("read-only");
        var props = new JsonObject
        {
            ["kind"] = "folder", ["path"] = here.FullName,
            ["name"] = here.Name, ["parent"] = here.Parent?.FullName ?? DrivesPath,
            ["dirs"] = folders.Length, ["files"] = files.Length,
            ["concealed"] = folders.Count(Concealed) + files.Count(Concealed),
            ["bytes"] = total,
            ["date"] = here.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
            ["made"] = here.CreationTime.ToString("dd.MM.yyyy HH:mm"),
            ["newest"] = newestName,
            ["newestDate"] = newest == 0 ? ""
                : DateTimeOffset.FromUnixTimeMilliseconds(newest)
                    .LocalDateTime.ToString("dd.MM.yyyy HH:mm"),
            ["marks"] = marks, ["denied"] = denied,
        };
        // A folder with no parent is a drive's root, so drive figures are added. If the drive is
        // not ready or fails to answer, those keys are simply absent.
        if (here.Parent == null)
        {
            try
            {
                var d = new DriveInfo(here.Root.FullName);
                if (d.IsReady)
                {
                    props["free"] = d.AvailableFreeSpace;
                    props["total"] = d.TotalSize;
                    props["label"] = d.VolumeLabel;
                    props["format"] = d.DriveFormat;
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        return props;
    }

    /// <summary>
    /// Checks that the file exists, then hands it to xdg-open as a single argument, so spaces in
    /// the path need no quoting. It does not wait for the opener and returns the full path.
    /// </summary>
    private static JsonNode Launch(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"No such file: {path}");
        var psi = new ProcessStartInfo("xdg-open") { ArgumentList = { path } };
        using var p = Process.Start(psi);
        return new JsonObject { ["path"] = new FileInfo(path).FullName };
    }

    // The program's home page, in the default browser.
    private static JsonNode OpenSite()
    {
        // It starts and does not wait, and the empty object only signals that the start was
        // issued.
        var psi = new ProcessStartInfo("xdg-open") { ArgumentList = { "https://homepage.example" } };
        using var p = Process.Start(psi);
        return new JsonObject();
    }

    // The whole text into the clipboard in one call, with its length back.
    private static JsonNode Clip(string text)
    {
        // Empty text is rejected before the clipboard is touched.
        if (text.Length == 0)
            throw new ArgumentException("Nothing to copy");
        // Five tries, 120 ms apart: another program may briefly hold the
        // clipboard.
        System.Windows.Forms.Clipboard.SetDataObject(text, true, 5, 120);
        return new JsonObject { ["chars"] = text.Length };
    }
}
