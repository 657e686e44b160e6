/*
 * Runs the window's file jobs: finding duplicate files, comparing two folder trees, looking into
 * zips, unpacking them with or without a password, and copying, moving or recycling through the
 * shell. Duplicates groups files by size and only then hashes them with HashOf, while Compare
 * turns each tree into a map keyed by relative path and matches the two maps. ZipPeek and
 * ZipUnlock let the client ask about the zip and its password before Extract starts a job that
 * picks UnpackLocked or Unpack. Both unpackers share Inside, a path check that keeps entries
 * inside the target, and CopyStopping for cancellable, progress-reporting copies. StopJob and
 * StopJobsAsync cancel tokens held in _jobStops, and PushJob and PushJobProgress send events to
 * the UI thread.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QRCoder;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    // Same size, same bytes. Size first, and hash only what survives that.
    static JsonNode Duplicates(List<FileInfo> pool, Stopwatch clock,
                               bool stopped, int cloud, CancellationToken stop)
    {
        // The shown limit is checked before a set is added, so the last set added can carry shown
        // past FIND_MOST, while dupes and waste keep counting every set.
        var groups = new JsonArray();
        // dupes counts every file in a matching set, the kept one included, and big counts files
        // passed over for being larger than READ_MOST.
        int dupes = 0, shown = 0, big = 0;
        long waste = 0;
        // Separate from the stopped flag the caller passes in: this one is set only when the time
        // limit or a cancel cuts the hashing short.
        bool hashStopped = false;

        // A fresh stopwatch gives hashing its own FIND_SECONDS budget; the caller's clock is used
        // only for the reported time.
        var started = Stopwatch.StartNew();

        // Empty files are left out, and only sizes shared by two or more files can hold
        // duplicates. With sizes 10, 10 and 20, only the pair of 10-byte files is hashed. The
        // largest sizes go first, so a stop still finds the sets that waste the most.
        foreach (var g in pool.Where(f => f.Length > 0).GroupBy(f => f.Length)
                              .Where(g => g.Count() > 1)
                              .OrderByDescending(g => g.Key))
        {
            // The inner break only leaves one size group, so this flag carries it out to the outer
            // loop.
            if (hashStopped) break;

            var byHash = new Dictionary<string, List<FileInfo>>();
            foreach (var f in g)
            {
                // Checked once per file, before hashing it, so one long hash can run past the
                // limit.
                if (started.Elapsed.TotalSeconds > FIND_SECONDS || stop.IsCancellationRequested)
                {
                    hashStopped = true; break;
                }
                // Cloud-only files are counted and never read.
                if (InCloudOnly(f.Attributes)) { cloud++; continue; }
                if (f.Length > READ_MOST) { big++; continue; }
                string h;
                // A file that cannot be opened or read drops out of its size group silently.
                try { h = HashOf(f.FullName); }
                catch { continue; }
                if (!byHash.TryGetValue(h, out var same)) byHash[h] = same = new();
                same.Add(f);
            }
            // A set of one holds a file whose bytes match no other file of the same size.
            foreach (var same in byHash.Values.Where(s => s.Count > 1))
            {
                dupes += same.Count;
                // Three copies of a 1,000-byte file add 3 to dupes and 2,000 to waste, since one
                // copy is kept.
                waste += g.Key * (same.Count - 1);
                if (shown >= FIND_MOST) continue;

                var copies = new JsonArray();
                foreach (var f in same)
                {
                    copies.Add(new JsonObject
                    {
                        ["path"] = f.FullName,
                        ["name"] = f.Name
                    });
                    shown++;
                }
                groups.Add(new JsonObject { ["bytes"] = g.Key, ["copies"] = copies });
            }
        }
        // took comes from the caller's clock, so it covers whatever the caller timed before this
        // call.
        return new JsonObject
        {
            ["groups"] = groups,
            ["total"] = dupes,
            ["waste"] = waste,
            ["stopped"] = stopped,
            ["hashStopped"] = hashStopped,
            ["big"] = big,
            ["cloud"] = cloud,
            ["took"] = clock.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns upper-case hex; failures to open or read
    /// go to the callers, which catch them.
    /// </summary>
    static string HashOf(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    // How two copies of a folder differ. Size and date say so, dates within two seconds.
    // With content asked for, same-sized files are hashed - but the cloud has no local copy,
    // so a sum over its files is a download, and the date stands in.
    static JsonNode Compare(JsonObject args)
    {
        // Both folders must exist before either walk starts.
        string left = Require(args, "left"), right = Require(args, "right");
        if (!Directory.Exists(left)) throw new DirectoryNotFoundException("No such folder: " + left);
        if (!Directory.Exists(right)) throw new DirectoryNotFoundException("No such folder: " + right);
        // An absent key reads as false.
        bool deep = (bool?)args["deep"] == true;
        bool content = (bool?)args["content"] == true;

        // Both walks share this clock and flag. If the left walk uses up the time, the right
        // walk's loop never runs, so its map is empty and every left entry is listed as only left.
        var clock = Stopwatch.StartNew();
        bool stopped = false;

        // What is really in the folder keeps the same name however the system sorts it.
        Dictionary<string, FileSystemInfo> Walk(string root)
        {
            // Keys ignore case, so "A.txt" on one side matches "a.txt" on the other.
            var map = new Dictionary<string, FileSystemInfo>(StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>();
            stack.Push(root);
            // Skipping no attributes brings in hidden and system entries, which are skipped by
            // default; folders that refuse access are passed over.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            while (stack.Count > 0 && !stopped)
            {
                var folder = stack.Pop();
                IEnumerable<FileSystemInfo> found;
                // A folder that cannot be listed is skipped, not reported.
                try { found = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", opts); }
                catch { continue; }
                foreach (var entry in found)
                {
                    if (clock.Elapsed.TotalSeconds > FIND_SECONDS) { stopped = true; break; }
                    // With left C:\a, the entry C:\a\sub\x.txt becomes "sub\x.txt", the same key
                    // the right walk gives its copy.
                    var rel = Path.GetRelativePath(root, entry.FullName);
                    map[rel] = entry;
                    bool isDir = (entry.Attributes & FileAttributes.Directory) != 0;
                    bool isLink = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                    // Links to folders are recorded but not entered, so a link back to a parent
                    // cannot send the walk round forever.
                    if (isDir && deep && !isLink) stack.Push(entry.FullName);
                }
            }
            return map;
        }

        var a = Walk(left);
        var b = Walk(right);
        var onlyLeft = new JsonArray();
        var onlyRight = new JsonArray();
        var differ = new JsonArray();
        int same = 0;

        foreach (var (rel, la) in a)
        {
            if (!b.TryGetValue(rel, out var ra))
            {
                if (onlyLeft.Count < FIND_MOST) onlyLeft.Add(rel);
                continue;
            }
            bool lDir = (la.Attributes & FileAttributes.Directory) != 0;
            bool rDir = (ra.Attributes & FileAttributes.Directory) != 0;
            bool diff;
            // Two folders count as the same and a folder against a file differs; folder contents
            // only show up as their own keys when the walk is deep.
            if (lDir || rDir) diff = lDir != rDir;
            else
            {
                // Neither entry carries the directory flag here, so both are files.
                var fa = (FileInfo)la; var fb = (FileInfo)ra;
                if (content)
                {
                    // Reading a cloud folder is a download.
                    if (fa.Length != fb.Length) diff = true;
                    else if (InCloudOnly(fa.Attributes) || InCloudOnly(fb.Attributes) || fa.Length > READ_MOST)
                        diff = Math.Abs((fa.LastWriteTimeUtc - fb.LastWriteTimeUtc).TotalSeconds) > 2;
                    else
                    {
                        // Same-sized files are read in full on both sides; a file that cannot be
                        // read counts as different.
                        try { diff = HashOf(fa.FullName) != HashOf(fb.FullName); }
                        catch { diff = true; }
                    }
                }
                else
                    diff = fa.Length != fb.Length
                           || Math.Abs((fa.LastWriteTimeUtc - fb.LastWriteTimeUtc).TotalSeconds) > 2;
            }
            // The lists stop at FIND_MOST names, but same counts every match.
            if (diff) { if (differ.Count < FIND_MOST) differ.Add(rel); }
            else same++;
        }
        // A second pass is needed for entries that only the right side has.
        foreach (var (rel, _) in b)
            if (!a.ContainsKey(rel) && onlyRight.Count < FIND_MOST) onlyRight.Add(rel);

        return new JsonObject
        {
            ["onlyLeft"] = onlyLeft,
            ["onlyRight"] = onlyRight,
            ["differ"] = differ,
            ["same"] = same,
            ["stopped"] = stopped,
            ["took"] = clock.ElapsedMilliseconds
        };
    }

    // Every file under a folder, links skipped; a folder with nothing in it is added by its name alone.
    static void AddFolder(DirectoryInfo dir, string prefix, Action<string?, string> add)
    {
        // any becomes true for the first file or subfolder that is not a link. A folder holding
        // only links is therefore added as empty, e.g. add(null, "docs/").
        bool any = false;
        foreach (var f in dir.GetFiles())
        {
            if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // Names are built from prefix with forward slashes, such as "a/b/file.txt".
            add(f.FullName, prefix + f.Name);
            any = true;
        }
        foreach (var sub in dir.GetDirectories())
        {
            if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            AddFolder(sub, prefix + sub.Name + "/", add);
            any = true;
        }
        if (!any) add(null, prefix);
    }

    // What a zip holds without unpacking it - shown before the user commits.
    static JsonNode ZipPeek(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("No such file: " + path);
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
            foreach (var e in zip.Entries)
            {
                // Backslashes become slashes and leading slashes go, and entries that come down to
                // nothing are not counted.
                var name = e.FullName.Replace('\\', '/').TrimStart('/');
                if (name.Length == 0) continue;
                count++;
                int slash = name.IndexOf('/');
                // "photos/2020/a.jpg" gives the top name "photos".
                var top = slash < 0 ? name : name[..slash];
                // A top name is a folder only when some entry goes on past a slash under it; a
                // lone "readme.txt" is not.
                if (slash >= 0) folders.Add(top);
                // Roots keep the order first seen, with case-insensitive duplicates dropped.
                if (seen.Add(top)) roots.Add(top);
            }
        // Set only when everything sits under one top name, so the client can tell a zip that
        // already carries its own folder.
        string? only = roots.Count == 1 ? roots[0] : null;

        // One probe, so the client asks for the password before the confirm,
        // not halfway through an unzip.
        string? locked = null;
        // Only the first encrypted entry is looked at: an AES key size above zero reports "aes",
        // anything else "zipcrypto", and no encrypted entry leaves locked null.
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(path))
            if (zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().FirstOrDefault(x => x.IsCrypted) is { } e)
                locked = e.AESKeySize > 0 ? "aes" : "zipcrypto";

        return new JsonObject
        {
            ["count"] = count,
            ["roots"] = new JsonArray(roots.Select(r => (JsonNode)r).ToArray()),
            ["single"] = only,
            ["singleIsFolder"] = only != null && folders.Contains(only),
            ["locked"] = locked
        };
    }

    // Tries the password on the first locked entry - a wrong one comes back as ok: false.
    static JsonNode ZipUnlock(string path, string password)
    {
        // A zip with no encrypted file entry answers ok: true without checking the password.
        using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(path) { Password = password };
        var entry = zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>()
                       .FirstOrDefault(e => e.IsFile && e.IsCrypted);
        if (entry == null) return new JsonObject { ["ok"] = true };
        // Reading one byte makes the library decrypt, so a wrong password shows up as a
        // ZipException; other exceptions go to the caller.
        try { using (var s = zip.GetInputStream(entry)) { s.ReadByte(); } return new JsonObject { ["ok"] = true }; }
        catch (ICSharpCode.SharpZipLib.Zip.ZipException) { return new JsonObject { ["ok"] = false }; }
    }

    // The same unpack, behind a password - on a stream .NET's own zip will not open.
    static string? UnpackLocked(string zip, string to, string password, Func<string, bool>? wanted,
                          CancellationToken stop, Action<double> told)
    {
        // The trailing separator makes the prefix test below match whole folder names. Without it,
        // a target of C:\out would also accept C:\outside\x.
        var dest = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Entries are filtered the same way as in Unpack, but by the SharpZipLib entry name.
        using var archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip) { Password = password };
        var files = archive.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>()
                           .Where(e =>
                           {
                               var p = Inside(e.Name);
                               return p != null && p.Length > 0 && (wanted == null || wanted(p));
                           })
                           .ToList();
        // Progress is measured against the uncompressed size of the chosen entries.
        long bytes = files.Sum(e => e.Size), done = 0;
        foreach (var e in files)
        {
            // A cancel lands between entries here and between buffers in CopyStopping, leaving
            // whatever was already written on disk.
            stop.ThrowIfCancellationRequested();
            var rel = Inside(e.Name)!;
            var target = Path.GetFullPath(Path.Combine(to, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The check runs entry by entry, so files before an escaping entry are already written
            // when the message comes back.
            if (!target.StartsWith(dest, StringComparison.OrdinalIgnoreCase))
                return rel + " would land outside " + Path.GetFileName(to);
            if (e.IsDirectory) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var src = archive.GetInputStream(e))
            using (var dst = new FileStream(target, FileMode.CreateNew))
                done = CopyStopping(src, dst, done, bytes, stop, told);
            // Gives the file the time stored in its entry.
            File.SetLastWriteTime(target, e.DateTime);
        }
        return null;
    }

    // Unpacks the wanted entries of a zip into a new folder, in steps a stop can break into.
    static string? Unpack(string zip, string to, Func<string, bool>? wanted,
                          CancellationToken stop, Action<double> told)
    {
        // The same trailing-separator target used for the containment test in UnpackLocked.
        var dest = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);

        var files = archive.Entries
            .Where(e =>
            {
                var p = Inside(e.FullName);
                return p != null && p.Length > 0 && (wanted == null || wanted(p));
            })
            .ToList();
        // Entry lengths are uncompressed sizes, so the progress fraction follows bytes written.
        long bytes = files.Sum(e => e.Length), done = 0;

        foreach (var e in files)
        {
            stop.ThrowIfCancellationRequested();
            var rel = Inside(e.FullName)!;
            var target = Path.GetFullPath(Path.Combine(to, rel.Replace('/', Path.DirectorySeparatorChar)));

            // A zip can name its way anywhere on the disk, so a name that leaves the target is refused.
            if (!target.StartsWith(dest, StringComparison.OrdinalIgnoreCase))
                return rel + " would land outside " + Path.GetFileName(to);

            // System.IO.Compression marks folder entries by a trailing slash.
            if (rel.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var src = e.Open())
            using (var dst = new FileStream(target, FileMode.CreateNew))
                done = CopyStopping(src, dst, done, bytes, stop, told);
            // Takes the clock value from the entry's time offset without converting it.
            File.SetLastWriteTime(target, e.LastWriteTime.DateTime);
        }
        return null;
    }

    /// <summary>
    /// "/a\b" becomes "a/b"; the result is what the wanted filter sees and what is joined onto the
    /// target.
    /// </summary>
    static string? Inside(string name) => name.Replace('\\', '/').TrimStart('/');

    static long CopyStopping(Stream from, Stream into, long done, long total,
                             CancellationToken stop, Action<double> told)
    {
        // One 1 MiB buffer per file; a cancel is checked after each read and before the bytes are
        // written.
        var buf = new byte[1024 * 1024];
        int n;
        while ((n = from.Read(buf, 0, buf.Length)) > 0)
        {
            stop.ThrowIfCancellationRequested();
            into.Write(buf, 0, n);
            done += n;
            // done runs on across files, so the fraction covers the whole unpack; a total of zero
            // reports 1.
            told(total > 0 ? (double)done / total : 1);
        }
        return done;
    }

    JsonNode Extract(JsonObject args)
    {
        var zip = Require(args, "zip");
        var to = Require(args, "to");
        var root = (string?)args["root"];
        string? password = (string?)args["password"];
        // With no "entries" key, wanted is null and everything is unpacked; an array of only empty
        // strings gives an empty list, which matches nothing.
        var wanted = args["entries"]?.AsArray().Select(e => (string?)e).Where(e => !string.IsNullOrEmpty(e)).ToList();
        if (!File.Exists(zip)) throw new FileNotFoundException("No such file: " + zip);
        // The target must not exist, so the unpack fills a new folder and CreateNew only meets
        // names from the zip itself.
        if (Directory.Exists(to) || File.Exists(to))
            throw new IOException(Path.GetFileName(to) + " is already here.");
        return RunJob("unzip", ParentOf(to), (stop, told) =>
        {
            // "docs" matches "docs" and "docs/a.txt" but not "docsx/a.txt".
            bool IsWanted(string p) => wanted is null
                || wanted.Any(w => p.Equals(w, StringComparison.OrdinalIgnoreCase)
                                   || p.StartsWith(w + "/", StringComparison.OrdinalIgnoreCase));
            // Password first - a wrong word should not be unpacked through.
            var why = password != null ? UnpackLocked(zip, to, password, wanted == null ? null : IsWanted, stop, told)
                    : Unpack(zip, to, wanted == null ? null : IsWanted, stop, told);
            if (why != null) return why;

            // A partial unpack, or one given a root, keeps its layout as it is.
            if (wanted != null || root != null) return null;

            // With to = D:\new\out holding only the folder photos, and D:\new holding only out,
            // photos is moved up to D:\new\photos.
            var top = Directory.GetFileSystemEntries(to);
            if (top.Length == 1 && Directory.Exists(top[0]))
            {
                var only = top[0];
                var name = Path.GetFileName(only);
                if (Directory.GetFileSystemEntries(ParentOf(to)).Length == 1
                    && !string.Equals(name, Path.GetFileName(to), StringComparison.OrdinalIgnoreCase))
                    Directory.Move(only, Path.Combine(ParentOf(to), name));
            }
            return null;
        }, true);
    }

    JsonNode StopJob(string id)
    {
        // An id no longer on the list is ignored and still answers stopping.
        lock (_jobStops) if (_jobStops.TryGetValue(id, out var t)) t.Cancel();
        return new JsonObject { ["stopping"] = id };
    }

    async Task StopJobsAsync()
    {
        // Cancels every job first, then checks the list every 100 ms, up to 20 times.
        lock (_jobStops) foreach (var t in _jobStops.Values) t.Cancel();
        // Give the running jobs up to two seconds to take themselves off the list.
        for (int waited = 0; waited < 2000; waited += 100)
        {
            lock (_jobStops) if (_jobStops.Count == 0) break;
            await Task.Delay(100);
        }
    }

    void PushJobProgress(string id, int percent)
    {
        try
        {
            // BeginInvoke runs Push on the UI thread; errors are swallowed because the window can
            // close between the check and the call.
            if (IsDisposed) return;
            BeginInvoke(() => Push(new JsonObject
            {
                ["event"] = "job-progress", ["id"] = id, ["percent"] = percent
            }));
        }
        catch { }
    }

    void PushJob(string id, string op, string to, string kind, string why)
    {
        try
        {
            if (IsDisposed) return;
            // The same pattern as PushJobProgress, for a job's result.
            BeginInvoke(() => Push(new JsonObject
            {
                ["event"] = "job", ["id"] = id, ["op"] = op, ["to"] = to, ["kind"] = kind, ["why"] = why
            }));
        }
        catch { }
    }

    // Copies or moves through the shell, so the answer can say why it failed,
    // not just "Access denied."
    static string? ShellTransfer(IntPtr owner, bool move, List<string> paths, string to, bool fresh)
    {
        // The shell reads pFrom as names separated by nulls and ended by a double null. When fresh
        // is set, colliding names get a new name instead of overwriting.
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = move ? FO_MOVE : FO_COPY,
            pFrom = string.Join("\0", paths) + "\0\0",
            pTo = to + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMMKDIR | (fresh ? FOF_RENAMEONCOLLISION : 0))
        };
        int r = SHFileOperation(ref op);
        // A cancel can come back as 0 with the aborted flag set.
        if (op.fAnyOperationsAborted || r == ERROR_CANCELLED) return "stopped";
        // Any other nonzero code is turned into words by ShellWhy.
        if (r != 0) return ShellWhy(r);
        return null;
    }

    /// <summary>
    /// Codes outside the table fall through to hex: 1234 gives "Windows refused (0x4D2)".
    /// </summary>
    static string ShellWhy(int code) => code switch
    {
        32 => "in use by another program",                  // ERROR_SHARING_VIOLATION
        2 or 3 => "not found",
        5 or 120 or 121 => "access denied",
        113 => "the source and the destination are the same file",
        116 => "the source is a root folder",
        118 => "the destination is a subfolder of the source",
        126 => "the name is not valid",
        129 => "the path is too long",
        183 => "already there",
        _ => $"Windows refused (0x{code:X})",
    };

    /// <summary>
    /// A delete with undo allowed sends the paths to the Recycle Bin; it returns null on success,
    /// "stopped" on a cancel, or the reason from ShellWhy.
    /// </summary>
    static string? Recycle(IntPtr owner, List<string> paths)
    {
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            pFrom = string.Join("\0", paths) + "\0\0",
            fFlags = FOF_ALLOWUNDO
        };
        int r = SHFileOperation(ref op);
        if (op.fAnyOperationsAborted || r == ERROR_CANCELLED) return "stopped";
        if (r != 0) return ShellWhy(r);
        return null;
    }
}
